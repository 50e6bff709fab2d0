/*
 * Checks an archive by decompressing each selected file entry, computing a CRC-32 over its bytes
 * and comparing the byte count and checksum with what the entry declares. Entries are read through
 * RecorridoTolerante.Recorrer, whose callback adds to the same error counter and issue list as the
 * loop. A damaged archive header therefore ends the loop as one more error instead of an
 * exception. Data and I/O failures for a single entry become issues, cancellation is rethrown, and
 * the counters, elapsed time and running byte total feed the progress reports and the final
 * TestResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.IO;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;
using DravoRio.Core.Util;

namespace DravoRio.Core.Formats.Comun;

/// <summary>Verificación de un archivo generado por SharpCompress.</summary>
internal static class ProbadorComun
{
    /// <summary>
    /// One 128 KiB buffer is allocated per call and reused for every entry.
    /// </summary>
    private const int TamanoBuffer = 128 * 1024;

    /// <summary>
    /// Recorre las entradas descomprimiendo cada un fichero y recalculando su CRC.
    /// Los fallos de datos se recogen como incidencias; solo las excepciones de uso
    /// (cancelación, errores de programación) escapan.
    /// </summary>
    /// <param name="entradas">Lector ya abierto, tras el <see cref="ResumenPrevio"/>.</param>
    /// <param name="opciones">Contraseña y filtros de inclusión y exclusión.</param>
    /// <param name="resumen">Totales previstos, para informar del progreso.</param>
    /// <param name="progreso">Informe de progreso, o <c>null</c>.</param>
    /// <param name="ct">Cancelación de la operación.</param>
    /// <returns>Resultado de la verificación.</returns>
    public static async Task<TestResult> ProbarAsync(
        IAsyncEnumerable<EntradaLeida> entradas,
        ArchiveOptions opciones,
        ResumenPrevio resumen,
        IProgress<ArchiveProgress>? progreso,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entradas);
        ArgumentNullException.ThrowIfNull(opciones);

        IReadOnlyList<GlobMatcher> incluir = GlobMatcher.Construir(opciones.Incluir);
        IReadOnlyList<GlobMatcher> excluir = GlobMatcher.Construir(opciones.Excluir);

        var incidencias = new List<ArchiveIssue>();
        var reloj = System.Diagnostics.Stopwatch.StartNew();
        // omitidas includes entries that were already counted in probadas, namely those rejected
        // for a wrong password or an unsupported format. The totals therefore do not have to add
        // up.
        int probadas = 0, correctas = 0, conError = 0, omitidas = 0;
        long verificados = 0;
        bool algunaSinCrc = false;
        var buffer = new byte[TamanoBuffer];

        // The callback captures conError and incidencias. A read failure between entries adds one
        // error with an empty path, and the while loop then simply ends.
        await using var recorrido = RecorridoTolerante
            .Recorrer(entradas, incidencia => { conError++; incidencias.Add(incidencia); }, ct)
            .ConfigureAwait(false)
            .GetAsyncEnumerator();
        while (await recorrido.MoveNextAsync())
        {
            EntradaLeida entrada = recorrido.Current;
            ArchiveEntry datos = entrada.Datos;
            // A trailing slash is removed, so "a/b/" is matched as "a/b". A path made only of
            // slashes becomes empty and is skipped.
            string ruta = datos.Ruta.TrimEnd('/');

            // Directories, symbolic links and hard links have no data of their own to check, so
            // they are skipped without being counted at all.
            if (datos.EsDirectorio || ruta.Length == 0 || !GlobMatcher.Seleccionada(ruta, incluir, excluir)
                || datos.EsEnlaceSimbolico || entrada.EnlaceDuroA != null)
                continue;

            // Encrypted entries without a password are counted only as omitted, not as tested.
            if (datos.Cifrado && string.IsNullOrEmpty(opciones.Contrasena))
            {
                omitidas++;
                incidencias.Add(new ArchiveIssue(IssueSeverity.Advertencia, datos.Ruta,
                    "Entrada cifrada: hace falta la contrasena."));
                continue;
            }
            if (entrada.Abrir == null)
            {
                // Una entrada sin datos: correcta si debía estar vacía.
                probadas++;
                // An entry with no stream passes only if it declares zero bytes. For example, a
                // declared size of 10 makes it an error.
                if (datos.Tamano == 0)
                {
                    correctas++;
                    // This is remembered so that a single warning about missing checksums is
                    // written at the end.
                    algunaSinCrc |= !datos.TieneCrc;
                }
                else { conError++; incidencias.Add(new ArchiveIssue(IssueSeverity.Error, datos.Ruta,
                    $"La entrada declara {datos.Tamano} bytes pero no tiene datos.")); }
                continue;
            }

            probadas++;
            progreso?.Report(new ArchiveProgress
            {
                Fase = ArchivePhase.Probando,
                EntradaActual = datos.Ruta,
                TotalBytesEntrada = datos.Tamano,
                BytesTotales = verificados,
                TotalBytesEsperados = resumen.TotalBytes,
                EntradasProcesadas = probadas - 1,
                TotalEntradas = resumen.TotalEntradas,
                Transcurrido = reloj.Elapsed,
            });

            try
            {
                // A fresh accumulator is created for each entry and reset before the first Agregar
                // call.
                Crc32 crc = default;
                crc.Reiniciar();
                long leidosTotal = 0;
                Stream contenido = await entrada.Abrir(ct).ConfigureAwait(false);
                await using (contenido.ConfigureAwait(false))
                {
                    int leidos;
                    while ((leidos = await contenido.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        crc.Agregar(buffer.AsSpan(0, leidos));
                        leidosTotal += leidos;
                        // verificados also counts bytes of entries that later fail.
                        // BytesVerificados is therefore the number of bytes read, not the number
                        // of bytes that passed.
                        verificados += leidos;
                    }
                }

                // The size check is skipped for estimated sizes and for a declared size of 0. If
                // 1000 bytes are declared and 900 are read, the entry is an error and the CRC is
                // not compared.
                if (!entrada.TamanoEsEstimado && datos.Tamano > 0 && leidosTotal != datos.Tamano)
                {
                    conError++;
                    incidencias.Add(new ArchiveIssue(IssueSeverity.Error, datos.Ruta,
                        $"El tamano real ({leidosTotal}) no coincide con el declarado ({datos.Tamano})."));
                    continue;
                }
                // An empty stream is never compared against its CRC, even when the entry has one.
                if (datos.TieneCrc && leidosTotal > 0 && crc.Valor != datos.Crc32)
                {
                    conError++;
                    incidencias.Add(new ArchiveIssue(IssueSeverity.Error, datos.Ruta,
                        $"CRC incorrecto: esperado {datos.Crc32:X8}, calculado {crc.Valor:X8}."));
                    continue;
                }
                correctas++;
                algunaSinCrc |= !datos.TieneCrc;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is WrongPasswordException or UnsupportedFormatException)
            {
                // These failures become warnings and the entry counts as omitted, even though it
                // was already counted as tested.
                omitidas++;
                incidencias.Add(new ArchiveIssue(IssueSeverity.Advertencia, datos.Ruta, ex.Message));
            }
            catch (Exception ex) when (ex is DravoRioException or IOException or InvalidDataException
                or NotSupportedException)
            {
                // Only these exception types are recorded as errors. Any other exception leaves
                // the method.
                conError++;
                incidencias.Add(new ArchiveIssue(IssueSeverity.Error, datos.Ruta, ex.Message));
            }
        }

        if (algunaSinCrc)
        {
            // The warning is added once, with an empty path, no matter how many entries lacked a
            // CRC.
            incidencias.Add(new ArchiveIssue(IssueSeverity.Advertencia, string.Empty,
                "El formato no guarda una suma de comprobacion por entrada: se verifico que los datos se " +
                "descomprimen completos, pero no hay CRC con el que cotejarlos."));
        }

        progreso?.Report(new ArchiveProgress
        {
            Fase = ArchivePhase.Finalizando, BytesTotales = verificados,
            TotalBytesEsperados = resumen.TotalBytes, EntradasProcesadas = probadas,
            TotalEntradas = resumen.TotalEntradas, Transcurrido = reloj.Elapsed,
        });
        return new TestResult
        {
            EntradasProbadas = probadas, EntradasCorrectas = correctas, EntradasConError = conError,
            EntradasOmitidas = omitidas, BytesVerificados = verificados, Incidencias = incidencias,
        };
    }
}
