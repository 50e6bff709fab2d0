using System.Diagnostics;
using System.Text.RegularExpressions;
using DravoRio.Core;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Options;
using DravoRio.Core.Sfx;

namespace DravoRio.Sfx;

/// <summary>
/// El extractor de los autoextraibles: lee el archivo y la configuracion anexados a si mismo,
/// pregunta la carpeta de destino (salvo en modo silencioso) y extrae con el Core.
/// </summary>
public static class Programa
{
    /// <summary>Punto de entrada. <c>--sin-preguntas</c> extrae sin preguntar nada.</summary>
    public static async Task<int> Main(string[] args)
    {
        using var cancelacion = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancelacion.Cancel(); };
        var temporal = Path.Combine(Path.GetTempPath(), "dravorio-sfx-" + Guid.NewGuid().ToString("N"));
        try
        {
            var propio = Environment.ProcessPath ?? throw new DravoRioException("No se sabe donde esta este ejecutable.");
            var contenido = ColaDeSfx.Leer(propio);
            var configuracion = contenido.Configuracion;
            var preguntar = !configuracion.Silencioso && !args.Contains("--sin-preguntas");

            if (!string.IsNullOrWhiteSpace(configuracion.Titulo)) Console.WriteLine(configuracion.Titulo);
            if (!string.IsNullOrWhiteSpace(configuracion.Mensaje)) Console.WriteLine(configuracion.Mensaje);

            var destino = Expandir(configuracion.CarpetaDestino ?? ".");
            if (preguntar)
            {
                Console.Write($"Carpeta de destino [{destino}]: ");
                var respuesta = Console.ReadLine()?.Trim();
                if (!string.IsNullOrEmpty(respuesta)) destino = Expandir(respuesta);
            }
            destino = Path.GetFullPath(destino);

            // The providers read archives from a path, so the appended archive is copied out
            // under its original name first.
            Directory.CreateDirectory(temporal);
            var archivo = Path.Combine(temporal, contenido.NombreDelArchivo);
            await using (var origen = File.OpenRead(propio))
            await using (var copia = File.Create(archivo))
            {
                origen.Seek(contenido.InicioDelArchivo, SeekOrigin.Begin);
                await CopiarAsync(origen, copia, contenido.LongitudDelArchivo, cancelacion.Token);
            }

            var (proveedor, _) = new ArchiveManager().AbrirParaLeer(archivo);
            Console.WriteLine($"Extrayendo {configuracion.Entradas} entrada(s) en {destino}...");
            var resultado = await proveedor.ExtraerAsync(archivo, destino, new ExtractOptions
            {
                PoliticaDeSobrescritura = configuracion.PoliticaDeSobrescritura,
                Preguntar = preguntar && configuracion.PoliticaDeSobrescritura == OverwritePolicy.Preguntar
                    ? PreguntarSiSobrescribir : null,
            }, null, cancelacion.Token);

            foreach (var incidencia in resultado.Incidencias)
                Console.Error.WriteLine($"{incidencia.Gravedad}: {incidencia.Entrada} {incidencia.Mensaje}");
            Console.WriteLine($"Listo: {resultado.ArchivosExtraidos} fichero(s) extraido(s), {resultado.EntradasOmitidas} omitido(s).");
            if (resultado.Cancelado) return 255;

            Proponer(configuracion.EjecutarDespues, destino, preguntar);
            return resultado.HuboErrores ? 1 : 0;
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("Cancelado.");
            return 255;
        }
        catch (Exception ex) when (ex is DravoRioException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            return 2;
        }
        finally
        {
            try { if (Directory.Exists(temporal)) Directory.Delete(temporal, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>Expande %VARIABLE%, $VARIABLE y ${VARIABLE}, y "~" al principio.</summary>
    private static string Expandir(string ruta)
    {
        ruta = Environment.ExpandEnvironmentVariables(ruta);
        ruta = Regex.Replace(ruta, @"\$\{(\w+)\}|\$(\w+)", m =>
            Environment.GetEnvironmentVariable(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) ?? m.Value);
        return ruta == "~" || ruta.StartsWith("~/", StringComparison.Ordinal)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + ruta[1..]
            : ruta;
    }

    private static async Task CopiarAsync(Stream origen, Stream destino, long bytes, CancellationToken ct)
    {
        var bufer = new byte[81920];
        while (bytes > 0)
        {
            var leidos = await origen.ReadAsync(bufer.AsMemory(0, (int)Math.Min(bufer.Length, bytes)), ct);
            if (leidos == 0) throw new DravoRioException("El autoextraible esta danado: el archivo anexado esta cortado.");
            await destino.WriteAsync(bufer.AsMemory(0, leidos), ct);
            bytes -= leidos;
        }
    }

    /// <summary>Pregunta por consola que hacer con un fichero que ya existe.</summary>
    private static ValueTask<OverwriteDecision> PreguntarSiSobrescribir(string destino, ArchiveEntry entrada, CancellationToken ct)
    {
        Console.Write($"Ya existe {destino}. [s] sobrescribir  [n] omitir  [t] sobrescribir todo  [o] omitir todo  [c] cancelar: ");
        return ValueTask.FromResult(Console.ReadLine()?.Trim().ToLowerInvariant() switch
        {
            "s" or "y" => OverwriteDecision.Sobrescribir,
            "t" => OverwriteDecision.SobrescribirTodo,
            "o" => OverwriteDecision.OmitirTodo,
            "c" => OverwriteDecision.Cancelar,
            _ => OverwriteDecision.Omitir,
        });
    }

    /// <summary>
    /// Propone el programa de EjecutarDespues; sin preguntas solo se dice cual es, porque nadie
    /// ha aceptado ejecutarlo.
    /// </summary>
    private static void Proponer(string? ejecutarDespues, string destino, bool preguntar)
    {
        if (string.IsNullOrWhiteSpace(ejecutarDespues)) return;
        var programa = Path.GetFullPath(Path.Combine(destino, Expandir(ejecutarDespues)));
        if (!preguntar)
        {
            Console.WriteLine($"Para continuar, ejecuta: {programa}");
            return;
        }
        Console.Write($"¿Ejecutar {programa} ahora? [s/N]: ");
        if (Console.ReadLine()?.Trim().ToLowerInvariant() is "s" or "y")
            Process.Start(new ProcessStartInfo(programa) { WorkingDirectory = destino, UseShellExecute = true })?.Dispose();
    }
}
