/*
 * Reads ARJ archives through SharpCompress's forward-only reader, supporting listing, summarising,
 * extracting and testing, and refusing creation. Every public operation draws from the private
 * LeerAsync iterator. That iterator opens the file, walks its entries in order and yields each
 * entry's metadata with a delegate that opens its data. Listing filters that sequence by globs,
 * the summary totals it, and extraction and testing pass it to shared helpers. Because the reader
 * only moves forward, an entry's Abrir delegate has to be used before the enumeration advances.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Formats.Comun;
using DravoRio.Core.IO;
using SharpCompress.Common;
using SharpCompress.Readers;
using System.Runtime.CompilerServices;
using DravoRio.Core.Util;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;

namespace DravoRio.Core.Formats.Arj;

/// <summary>Lectura del formato ARJ.</summary>
public sealed class ArjProvider : ArchiveProviderBase
{
    /// <summary>
    /// Never null: the constructor substitutes NullLogger. In this class it is only passed to the
    /// shared extractor.
    /// </summary>
    private readonly ILogger<ArjProvider> _registro;

    /// <inheritdoc />
    public override ArchiveCapabilities Capacidades { get; } = new()
    {
        Formato = ArchiveFormat.Arj,
        Nombre = "ARJ",
        Extensiones = new[] { ".arj" },
        PuedeListar = true,
        PuedeExtraer = true,
        PuedeCrear = false, // DravoRio no crea ARJ; es un formato histórico.
        PuedeActualizar = false,
        PuedeEliminar = false,
        PuedeRenombrar = false,
        PuedeProbar = true,
        SoportaCifrado = false,
        SoportaVolumenes = false,
        SoportaSolido = false,
        SoportaComentarioDeArchivo = true,
        SoportaMultiplesHilos = false,
        MetodosDeEscritura = [], // Solo lectura.
    };

    /// <summary>Inicializa un proveedor ARJ.</summary>
    /// <param name="registro">Registro de diagnóstico.</param>
    public ArjProvider(ILogger<ArjProvider>? registro = null)
    {
        _registro = registro ?? NullLogger<ArjProvider>.Instance;
    }

    /// <inheritdoc />
    public override async IAsyncEnumerable<ArchiveEntry> ListarAsync(
        string rutaArchivo, ArchiveOptions opciones, [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        ArgumentNullException.ThrowIfNull(opciones);

        // The include and exclude patterns are built once, before the enumeration starts, rather
        // than once per entry.
        var incluir = GlobMatcher.Construir(opciones.Incluir);
        var excluir = GlobMatcher.Construir(opciones.Excluir);

        await foreach (var entrada in LeerAsync(rutaArchivo, ct).ConfigureAwait(false))
        {
            // Entries with an empty path never reach this filter, because LeerAsync already skips
            // them.
            if (!GlobMatcher.Seleccionada(entrada.Datos.Ruta, incluir, excluir)) continue;
            yield return entrada.Datos;
        }
    }

    /// <inheritdoc />
    public override async Task<ArchiveInfo> ObtenerInformacionAsync(
        string rutaArchivo, ArchiveOptions opciones, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);

        var archivos = 0;
        var carpetas = 0;
        long descomprimido = 0;
        long comprimido = 0;
        // An ordinal SortedSet both removes duplicates and sorts. For example, five files that
        // share two distinct method texts produce a two-element Metodos array in ordinal order.
        var metodos = new SortedSet<string>(StringComparer.Ordinal);

        await foreach (var entrada in LeerAsync(rutaArchivo, ct).ConfigureAwait(false))
        {
            // Directories are counted but add nothing to the size totals or the method set.
            if (entrada.Datos.EsDirectorio) carpetas++;
            else
            {
                archivos++;
                descomprimido += entrada.Datos.Tamano;
                comprimido += entrada.Datos.TamanoComprimido;
                metodos.Add(entrada.Datos.MetodoTexto);
            }
        }

        return new ArchiveInfo
        {
            Ruta = Path.GetFullPath(rutaArchivo),
            Formato = ArchiveFormat.Arj,
            FormatoTexto = "ARJ",
            TamanoFisico = Volumenes.Tamano(rutaArchivo),
            TotalArchivos = archivos,
            TotalDirectorios = carpetas,
            TamanoTotalDescomprimido = descomprimido,
            TamanoTotalComprimido = comprimido,
            Solido = false,
            Metodos = metodos.ToArray(),
        };
    }

    /// <inheritdoc />
    public override Task<ExtractResult> ExtraerAsync(
        string rutaArchivo, string carpetaDestino, ExtractOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        // No totals are computed in advance, so the extractor receives ResumenPrevio.Desconocido
        // and must report progress without a known total.
        return ExtractorComun.ExtraerAsync(
            LeerAsync(rutaArchivo, ct), carpetaDestino, opciones, ResumenPrevio.Desconocido,
            progreso, _registro, ct);
    }

    /// <inheritdoc />
    public override Task<TestResult> ProbarAsync(
        string rutaArchivo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        return ProbadorComun.ProbarAsync(
            LeerAsync(rutaArchivo, ct), opciones, ResumenPrevio.Desconocido, progreso, ct);
    }

    /// <inheritdoc />
    public override Task<AddResult> AgregarAsync(
        string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        // Throws straight away instead of returning a result, which matches PuedeCrear being false
        // in Capacidades.
        throw new UnsupportedFormatException(
            "ARJ es un formato historico y DravoRio solo lo lee. Para crear archivos usa ZIP, tar o 7z.")
            { Formato = "ARJ" };
    }

    private static async IAsyncEnumerable<EntradaLeida> LeerAsync(
        string rutaArchivo, [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);

        var flujo = Volumenes.AbrirLectura(rutaArchivo);
        // The stream is disposed when the enumeration ends, including when a consumer stops early.
        // The reader is declared afterwards, so it is disposed first. Because LeaveStreamOpen is
        // set, the reader does not close the stream; this declaration does.
        await using var _ = flujo.ConfigureAwait(false);
        using var lector = AbrirLector(flujo, rutaArchivo);

        while (Avanzar(lector, rutaArchivo))
        {
            // Cancellation is checked once per entry, after the reader has already moved to that
            // entry.
            ct.ThrowIfCancellationRequested();
            var actual = lector.Entry;
            var datos = EntradasDeSharpCompress.AEntrada(actual);
            // Entries whose converted path is empty are skipped entirely, so listing, extraction
            // and testing all ignore them.
            if (datos.Ruta.Length == 0) continue;

            // Directories get a null Abrir. For files, the delegate opens the reader's current
            // entry and wraps the stream so read errors are reported with the entry's path.
            yield return new EntradaLeida
            {
                Datos = datos,
                Abrir = actual.IsDirectory
                    ? null
                    : _ => Task.FromResult<Stream>(FlujoConErroresTraducidos.Envolver(
                        lector.OpenEntryStream(), datos.Ruta)),
            };
        }
    }

    private static IReader AbrirLector(Stream flujo, string rutaArchivo)
    {
        try
        {
            return ReaderFactory.Open(flujo, new ReaderOptions { LeaveStreamOpen = true });
        }
        catch (Exception ex) when (ErroresDeDatos.EsDanoDeDatos(ex))
        {
            // Only exceptions classified as data damage are translated into the library's own
            // error type. Any other exception propagates unchanged.
            throw ErroresDeSharpCompress.Traducir(ex, rutaArchivo, "ARJ", hayContrasena: false);
        }
    }

    private static bool Avanzar(IReader lector, string rutaArchivo)
    {
        try
        {
            // False at the end of the archive ends the loop in LeerAsync. Damage found while
            // moving is translated in the same way as in AbrirLector.
            return lector.MoveToNextEntry();
        }
        catch (Exception ex) when (ErroresDeDatos.EsDanoDeDatos(ex))
        {
            throw ErroresDeSharpCompress.Traducir(ex, rutaArchivo, "ARJ", hayContrasena: false);
        }
    }
}
