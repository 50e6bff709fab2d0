using System.Diagnostics;
using DravoRio.Cli;

namespace DravoRio.Tests.Cli;

/// <summary>Las pruebas que cambian Console.Out y Console.Error no corren a la vez.</summary>
[CollectionDefinition("Consola", DisableParallelization = true)]
public sealed class ColeccionDeConsola;

/// <summary>Ejecuta dravorio como lo hace Main y recoge lo que escribe.</summary>
internal static class Consola
{
    /// <summary>Codigo de salida, salida estandar y salida de error de <c>dravorio args</c>.</summary>
    public static async Task<(int Codigo, string Salida, string Error)> Dravorio(params string[] args)
    {
        var (salida, error) = (new StringWriter(), new StringWriter());
        var (antes, antesError) = (Console.Out, Console.Error);
        Console.SetOut(salida);
        Console.SetError(error);
        try
        {
            var codigo = await Program.EjecutarAsync(args);
            return (codigo, salida.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(antes);
            Console.SetError(antesError);
        }
    }

    /// <summary>Ejecuta una herramienta externa y falla si no termina bien.</summary>
    public static string Herramienta(string programa, string carpeta, params string[] args)
    {
        var inicio = new ProcessStartInfo(programa) { WorkingDirectory = carpeta, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args)
        {
            inicio.ArgumentList.Add(a);
        }
        using var proceso = Process.Start(inicio)!;
        var salida = proceso.StandardOutput.ReadToEndAsync();
        var error = proceso.StandardError.ReadToEnd();
        proceso.WaitForExit();
        Assert.True(proceso.ExitCode == 0, $"{programa}: {error}");
        return salida.Result;
    }

    /// <summary>Carpeta "src" con a.txt y sub/b.txt dentro de <paramref name="dir"/>.</summary>
    public static string Origen(CarpetaTemporal dir)
    {
        dir.Escribir("src/a.txt", "hola\n");
        dir.Escribir("src/sub/b.txt", "adios\n");
        return dir.En("src");
    }

    /// <summary>Una imagen ISO de <see cref="Origen"/>, hecha con genisoimage.</summary>
    public static string Iso(CarpetaTemporal dir)
    {
        Origen(dir);
        Herramienta("genisoimage", dir.Ruta, "-quiet", "-R", "-J", "-o", "x.iso", "src");
        return dir.En("x.iso");
    }
}
