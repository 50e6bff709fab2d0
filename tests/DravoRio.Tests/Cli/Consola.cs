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

    /// <summary>
    /// Runs the built dravorio in a terminal (python's pty module) and types each answer half a
    /// second after a prompt ending in ':' is on screen, as a person would: keys typed before the
    /// program reads them are echoed by the terminal itself.
    /// </summary>
    public static (int Codigo, string Pantalla) EnTerminal(CarpetaTemporal dir, string[] respuestas, params string[] args)
    {
        const string conductor = """
            import os, pty, sys, select, time
            respuestas = [r.encode() + b'\r' for r in sys.argv[1].split(',')]
            pid, fd = pty.fork()
            if pid == 0:
                os.execv(sys.argv[2], sys.argv[2:])
            salida = b''
            while True:
                r, _, _ = select.select([fd], [], [], 10)
                if not r:
                    break
                try:
                    datos = os.read(fd, 4096)
                except OSError:
                    break
                if not datos:
                    break
                salida += datos
                if respuestas and salida.rstrip().endswith(b':'):
                    time.sleep(0.5)
                    os.write(fd, respuestas.pop(0))
            _, estado = os.waitpid(pid, 0)
            sys.stdout.write(salida.decode(errors='replace'))
            sys.exit(os.waitstatus_to_exitcode(estado))
            """;
        var inicio = new ProcessStartInfo("python3") { WorkingDirectory = dir.Ruta, RedirectStandardOutput = true };
        foreach (var a in new[] { "-c", conductor, string.Join(',', respuestas), Path.Combine(AppContext.BaseDirectory, "dravorio") }.Concat(args))
        {
            inicio.ArgumentList.Add(a);
        }
        using var proceso = Process.Start(inicio)!;
        var pantalla = proceso.StandardOutput.ReadToEnd();
        proceso.WaitForExit();
        return (proceso.ExitCode, pantalla);
    }
}
