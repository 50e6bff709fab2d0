/*
 * Extracts a sequence of already-read archive entries into a folder, the step every format shares.
 * ExtraerAsync walks the entries, drops those the globs reject, maps each to a path that must stay
 * under the destination root and settles conflicts through DecidirAsync. It then creates a folder,
 * a symbolic link or a copy for a hard link, or streams the data while SuperaLimites, the declared
 * size and the CRC are checked. A limit breach or a Cancelar answer ends the loop, and folder
 * times are set only afterwards.
 */
using Microsoft.Extensions.Logging;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.IO;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;
using DravoRio.Core.Util;

namespace DravoRio.Core.Formats.Comun;

/// <summary>
/// Extracción común a todos los formatos: filtros, rutas seguras, política de sobrescritura,
/// límites contra bombas, enlaces, fechas y permisos, y progreso.
/// </summary>
internal static class ExtractorComun
{
    private const int TamanoBuffer = 128 * 1024;

    /// <summary>
    /// Extrae las entradas en la carpeta de destino. Los fallos de datos de una entrada se anotan
    /// como incidencias y la extracción sigue; una contraseña incorrecta detiene la extracción.
    /// </summary>
    public static async Task<ExtractResult> ExtraerAsync(
        IAsyncEnumerable<EntradaLeida> entradas, string carpetaDestino, ExtractOptions opciones,
        ResumenPrevio resumen, IProgress<ArchiveProgress>? progreso, ILogger registro, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entradas);
        ArgumentException.ThrowIfNullOrEmpty(carpetaDestino);
        ArgumentNullException.ThrowIfNull(opciones);

        var raiz = Path.GetFullPath(carpetaDestino);
        Directory.CreateDirectory(raiz);
        // The prefix checks compare against the root plus a trailing separator, so a root of /out
        // does not accept a sibling such as /outside/x.
        var raizConSeparador = Path.EndsInDirectorySeparator(raiz) ? raiz : raiz + Path.DirectorySeparatorChar;
        var incluir = GlobMatcher.Construir(opciones.Incluir);
        var excluir = GlobMatcher.Construir(opciones.Excluir);
        var incidencias = new List<ArchiveIssue>();
        // Maps each written file's archive path, without trailing slash, to its path on disk; hard
        // links later in the same run are resolved through it.
        var extraidos = new Dictionary<string, string>(StringComparer.Ordinal);
        // Directory entries kept with their dates for the pass after the loop.
        var carpetas = new List<(string Ruta, DateTimeOffset? Fecha)>();
        var reloj = System.Diagnostics.Stopwatch.StartNew();
        var buffer = new byte[TamanoBuffer];
        int archivos = 0, directorios = 0, omitidas = 0, procesadas = 0;
        long escritos = 0;
        bool cancelado = false, detenido = false;
        // Set once a SobrescribirTodo or OmitirTodo answer arrives; every later conflict reuses it
        // without calling DecidirAsync.
        OverwriteDecision? decisionFija = null;

        await foreach (var entrada in RecorridoTolerante.Recorrer(entradas, incidencias.Add, ct).ConfigureAwait(false))
        {
            var datos = entrada.Datos;
            // Trailing slashes are trimmed so "docs/" and "docs" become the same path; a name that
            // trims to nothing, such as "/", is skipped.
            var ruta = datos.Ruta.TrimEnd('/');
            if (ruta.Length == 0 || !GlobMatcher.Seleccionada(ruta, incluir, excluir)) continue;
            if (datos.EsDirectorio && !opciones.ConservarRutas) continue;

            // Without ConservarRutas only the last segment is kept: "a/b/c.txt" extracts as
            // "c.txt", and directory entries were already skipped above.
            var relativa = opciones.ConservarRutas ? ruta : ruta[(ruta.LastIndexOf('/') + 1)..];
            var destino = RutaSegura(raiz, raizConSeparador, relativa);
            if (destino is null)
            {
                omitidas++;
                incidencias.Add(new ArchiveIssue(IssueSeverity.Error, datos.Ruta,
                    "Ruta insegura: saldria de la carpeta de destino; no se extrae."));
                continue;
            }

            if (datos.EsDirectorio)
            {
                if (!Directory.Exists(destino)) { Directory.CreateDirectory(destino); directorios++; }
                carpetas.Add((destino, datos.FechaModificacion));
                continue;
            }

            // Encrypted entries without a password are skipped with a warning, and the loop goes
            // on.
            if (datos.Cifrado && string.IsNullOrEmpty(opciones.Contrasena))
            {
                omitidas++;
                incidencias.Add(new ArchiveIssue(IssueSeverity.Advertencia, datos.Ruta,
                    "Entrada cifrada: hace falta la contrasena."));
                continue;
            }

            // Screens the declared sizes before any data is read: 1,000,000 bytes from 1,000
            // compressed is a ratio of 1000, over a maximum of 100, and the break ends the whole
            // extraction, not just this entry.
            if (opciones.RatioMaximo > 0 && datos.TamanoComprimido > 0
                && (double)datos.Tamano / datos.TamanoComprimido > opciones.RatioMaximo)
            {
                incidencias.Add(new ArchiveIssue(IssueSeverity.Error, datos.Ruta,
                    $"La relacion de compresion supera el maximo ({opciones.RatioMaximo}): posible bomba de descompresion."));
                detenido = true;
                break;
            }

            if (File.Exists(destino) || Directory.Exists(destino) || new FileInfo(destino).LinkTarget is not null)
            {
                var decision = decisionFija ?? await DecidirAsync(opciones, destino, datos, ct).ConfigureAwait(false);
                if (decision is OverwriteDecision.SobrescribirTodo or OverwriteDecision.OmitirTodo) decisionFija = decision;
                if (decision == OverwriteDecision.Cancelar) { cancelado = true; break; }
                if (decision is OverwriteDecision.Omitir or OverwriteDecision.OmitirTodo) { omitidas++; continue; }
                // Renombrar writes beside the existing file under a free name; otherwise an
                // existing file is deleted so the new one can take its place.
                if (decision == OverwriteDecision.Renombrar) destino = NombreLibre(destino);
                else if (File.Exists(destino))
                {
                    // Windows refuses to delete a read-only file, such as one a previous extraction restored.
                    if (OperatingSystem.IsWindows()) File.SetAttributes(destino, FileAttributes.Normal);
                    File.Delete(destino);
                }
            }

            // The parent folder is made here because the archive may list no directory entry for
            // it, or the filters may have dropped it.
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            procesadas++;
            // Reported before the entry is written, so EntradasProcesadas counts only the entries
            // already finished.
            progreso?.Report(new ArchiveProgress
            {
                Fase = ArchivePhase.Extrayendo, EntradaActual = datos.Ruta, TotalBytesEntrada = datos.Tamano,
                BytesTotales = escritos, TotalBytesEsperados = resumen.TotalBytes,
                EntradasProcesadas = procesadas - 1, TotalEntradas = resumen.TotalEntradas, Transcurrido = reloj.Elapsed,
            });

            // A symbolic link without a stored target falls through and is handled as a hard link
            // or as data.
            if (datos.EsEnlaceSimbolico && entrada.DestinoDelEnlace is { } objetivo)
            {
                // A link may only point somewhere inside the destination folder.
                var apuntado = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(destino)!, objetivo));
                // The target is resolved against the link's own folder: a link a/l to ../x lands
                // on root/x and is created, while ../../x leaves the root and is skipped.
                if (Path.IsPathRooted(objetivo) || !apuntado.StartsWith(raizConSeparador, StringComparison.Ordinal))
                {
                    omitidas++;
                    incidencias.Add(new ArchiveIssue(IssueSeverity.Advertencia, datos.Ruta,
                        $"Enlace simbolico inseguro hacia '{objetivo}': no se crea."));
                    continue;
                }
                // The link stores the target as written in the archive, not the resolved path; an
                // IO or access failure is only a warning.
                try { File.CreateSymbolicLink(destino, objetivo); archivos++; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    omitidas++;
                    incidencias.Add(new ArchiveIssue(IssueSeverity.Advertencia, datos.Ruta, ex.Message));
                }
                continue;
            }

            // A hard link becomes a copy of the file it names, which must have been extracted
            // earlier in this run; a link listed before its target, or to a filtered-out file, is
            // skipped.
            if (entrada.EnlaceDuroA is { } original)
            {
                if (!extraidos.TryGetValue(original.Trim('/'), out var copiaDe))
                {
                    omitidas++;
                    incidencias.Add(new ArchiveIssue(IssueSeverity.Advertencia, datos.Ruta,
                        $"Enlace a '{original}', que no se extrajo."));
                    continue;
                }
                File.Copy(copiaDe, destino, overwrite: true);
                escritos += new FileInfo(destino).Length;
                archivos++;
                extraidos[ruta] = destino;
                RestaurarMetadatos(destino, datos);
                continue;
            }

            try
            {
                long deEstaEntrada = 0;
                Crc32 crc = default;
                crc.Reiniciar();
                var salida = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None);
                await using (salida.ConfigureAwait(false))
                {
                    // With no content to open, the entry is written as an empty file.
                    if (entrada.Abrir is not null)
                    {
                        var contenido = await entrada.Abrir(ct).ConfigureAwait(false);
                        await using (contenido.ConfigureAwait(false))
                        {
                            int leidos;
                            while ((leidos = await contenido.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                            {
                                deEstaEntrada += leidos;
                                escritos += leidos;
                                // Limits are checked after counting a chunk but before writing it,
                                // so the chunk that crosses a limit never reaches the disk.
                                if (SuperaLimites(opciones, datos, deEstaEntrada, escritos) is { } motivo)
                                {
                                    incidencias.Add(new ArchiveIssue(IssueSeverity.Error, datos.Ruta, motivo));
                                    detenido = true;
                                    break;
                                }
                                crc.Agregar(buffer.AsSpan(0, leidos));
                                await salida.WriteAsync(buffer.AsMemory(0, leidos), ct).ConfigureAwait(false);
                            }
                        }
                    }
                }
                // The partial file is removed and the outer loop ends; leaving the using block has
                // already closed the stream.
                if (detenido)
                {
                    File.Delete(destino);
                    break;
                }
                // The same checks as testing: a wrong size or CRC means the data came out damaged.
                if (!entrada.TamanoEsEstimado && datos.Tamano > 0 && deEstaEntrada != datos.Tamano)
                    throw new ArchiveCorruptException(
                        $"El tamano real ({deEstaEntrada}) no coincide con el declarado ({datos.Tamano}).") { Entrada = datos.Ruta };
                // The CRC is compared only when bytes were read, so an empty entry skips it; a
                // nonzero declared size with nothing read fails the size check instead, unless the
                // size is an estimate.
                if (datos.TieneCrc && deEstaEntrada > 0 && crc.Valor != datos.Crc32)
                    throw new ArchiveCorruptException(
                        $"CRC incorrecto: esperado {datos.Crc32:X8}, calculado {crc.Valor:X8}.") { Entrada = datos.Ruta };
                archivos++;
                extraidos[ruta] = destino;
                RestaurarMetadatos(destino, datos);
            }
            catch (OperationCanceledException) { File.Delete(destino); throw; }
            catch (WrongPasswordException) { File.Delete(destino); throw; }
            catch (Exception ex) when (ex is DravoRioException or IOException or InvalidDataException
                or NotSupportedException or UnauthorizedAccessException)
            {
                // Any other listed failure deletes the partial file and is recorded as an error,
                // and the next entry follows; cancellation and a wrong password also delete it but
                // are rethrown.
                File.Delete(destino);
                incidencias.Add(new ArchiveIssue(IssueSeverity.Error, datos.Ruta, ex.Message));
                registro.LogWarning(ex, "No se pudo extraer {Entrada}", datos.Ruta);
            }
        }

        // Folder times are set last, since writing their files changed them.
        foreach (var (carpeta, fecha) in carpetas)
        {
            // Folders with no stored date keep the time the extraction left them.
            if (fecha is { } f) Directory.SetLastWriteTimeUtc(carpeta, f.UtcDateTime);
        }

        progreso?.Report(new ArchiveProgress
        {
            Fase = ArchivePhase.Finalizando, BytesTotales = escritos, TotalBytesEsperados = resumen.TotalBytes,
            EntradasProcesadas = procesadas, TotalEntradas = resumen.TotalEntradas, Transcurrido = reloj.Elapsed,
        });
        // Cancelado is only set by a Cancelar overwrite decision; a limit stop shows only as an
        // Error issue.
        return new ExtractResult
        {
            ArchivosExtraidos = archivos, DirectoriosCreados = directorios, EntradasOmitidas = omitidas,
            BytesEscritos = escritos, Cancelado = cancelado, Incidencias = incidencias,
        };
    }

    // Null when the entry would land outside the destination: "..", absolute or drive paths.
    private static string? RutaSegura(string raiz, string raizConSeparador, string relativa)
    {
        // Backslashes are also treated as separators; a leading slash, any ".." segment or a drive
        // form such as "C:x" is rejected outright.
        var partes = relativa.Replace('\\', '/').Split('/');
        if (relativa.StartsWith('/') || relativa.StartsWith('\\') || partes.Any(p => p == "..")
            || (relativa.Length >= 2 && relativa[1] == ':'))
            return null;
        var completa = Path.GetFullPath(Path.Combine(raiz, Path.Combine(partes)));
        return completa.StartsWith(raizConSeparador, StringComparison.Ordinal) ? completa : null;
    }

    /// <summary>
    /// Maps the policy to a decision for one conflict; the All variants can come only from the
    /// Preguntar callback.
    /// </summary>
    private static async ValueTask<OverwriteDecision> DecidirAsync(
        ExtractOptions opciones, string destino, ArchiveEntry datos, CancellationToken ct)
    {
        switch (opciones.PoliticaDeSobrescritura)
        {
            case OverwritePolicy.Sobrescribir: return OverwriteDecision.Sobrescribir;
            case OverwritePolicy.Omitir: return OverwriteDecision.Omitir;
            case OverwritePolicy.Renombrar: return OverwriteDecision.Renombrar;
            // Overwrites only when the existing file is older than the entry's date; an entry with
            // no date is skipped.
            case OverwritePolicy.SobrescribirSiMasAntiguo:
                return datos.FechaModificacion is { } fecha && File.GetLastWriteTimeUtc(destino) < fecha.UtcDateTime
                    ? OverwriteDecision.Sobrescribir
                    : OverwriteDecision.Omitir;
            default:
                // With nobody to ask, the policy says to cancel.
                return opciones.Preguntar is null
                    ? OverwriteDecision.Cancelar
                    : await opciones.Preguntar(destino, datos, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the reason for stopping, or null. BytesMaximos bounds the running total over all
    /// entries; the ratio bounds this entry alone, e.g. 1,000 compressed bytes at ratio 100 allow
    /// 100,000 written.
    /// </summary>
    private static string? SuperaLimites(ExtractOptions opciones, ArchiveEntry datos, long deEstaEntrada, long total)
    {
        if (opciones.BytesMaximos > 0 && total > opciones.BytesMaximos)
            return $"Se supero el maximo de bytes a extraer ({opciones.BytesMaximos}).";
        if (opciones.RatioMaximo > 0 && datos.TamanoComprimido > 0
            && deEstaEntrada > datos.TamanoComprimido * opciones.RatioMaximo)
            return $"La relacion de compresion supera el maximo ({opciones.RatioMaximo}): posible bomba de descompresion.";
        return null;
    }

    // "nombre (1).ext", "nombre (2).ext"… the first that is free.
    private static string NombreLibre(string destino)
    {
        var carpeta = Path.GetDirectoryName(destino)!;
        var nombre = Path.GetFileNameWithoutExtension(destino);
        var extension = Path.GetExtension(destino);
        // The loop has no upper bound; it stops at the first number where neither a file nor a
        // folder exists, e.g. informe.pdf becomes "informe (1).pdf".
        for (var i = 1; ; i++)
        {
            var candidato = Path.Combine(carpeta, $"{nombre} ({i}){extension}");
            if (!File.Exists(candidato) && !Directory.Exists(candidato)) return candidato;
        }
    }

    private static void RestaurarMetadatos(string destino, ArchiveEntry datos)
    {
        try
        {
            // Only the low twelve permission bits are applied, and only off Windows.
            if (datos.ModoUnix is { } modo && !OperatingSystem.IsWindows())
                File.SetUnixFileMode(destino, (UnixFileMode)(modo & 0xFFF));
            if (datos.FechaModificacion is { } fecha) File.SetLastWriteTimeUtc(destino, fecha.UtcDateTime);
            if (datos.AtributosWindows is { } atributos && OperatingSystem.IsWindows())
                File.SetAttributes(destino, atributos & (FileAttributes.ReadOnly | FileAttributes.Hidden
                    | FileAttributes.System | FileAttributes.Archive));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Metadata is best effort: the data is already written.
        }
    }
}
