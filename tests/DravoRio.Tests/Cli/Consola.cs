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

    /// <summary>
    /// Ejecuta el dravorio compilado en un terminal (el modulo pty de python) y escribe cada
    /// respuesta medio segundo despues de que asome una pregunta acabada en ':', como lo haria una
    /// persona: las teclas escritas antes de que el programa las lea las repetiria el propio terminal.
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
