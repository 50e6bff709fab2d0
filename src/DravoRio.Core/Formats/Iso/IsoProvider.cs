/*
 * Reads ISO 9660 images, without writing them, through DiscUtils' CDReader and turns each file and
 * directory into an entry for the shared listing, extraction and testing code. LeerAsync opens the
 * image stream and the reader. Recorrer then walks the tree depth-first: a folder's files come
 * first, then each subdirectory entry followed by that subdirectory's contents. Listing filters
 * the entries with include and exclude globs. The info method counts the entries and sums file
 * sizes, then opens the image a second time just to read the volume label. When building the
 * reader fails with one of the caught exception kinds, the error is rethrown as
 * ArchiveCorruptException.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Formats.Comun;
using DravoRio.Core.IO;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;
using DravoRio.Core.Util;
using DiscUtils.Iso9660;

namespace DravoRio.Core.Formats.Iso;

/// <summary>
/// Proveedor de imágenes ISO 9660 (sólo lectura) sustentado en
/// <c>DiscUtils.Iso9660.CDReader</c>.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description>No escribe imágenes.</description></item>
///   <item><description>No expone volúmenes: las ISO son contenedor único.</description></item>
/// </list>
/// </remarks>
public sealed class IsoProvider : ArchiveProviderBase
{
    /// <summary>
    /// Falls back to NullLogger when no logger is given, so extraction is always handed a non-null
    /// logger.
    /// </summary>
    private readonly ILogger<IsoProvider> _registro;

    /// <inheritdoc />
    public override ArchiveCapabilities Capacidades { get; } = new()
    {
        Formato = ArchiveFormat.Iso,
        Nombre = "ISO 9660",
        Extensiones = new[] { ".iso" },
        PuedeListar = true,
        PuedeExtraer = true,
        PuedeCrear = false,
        PuedeActualizar = false,
        PuedeEliminar = false,
        PuedeRenombrar = false,
        PuedeProbar = true,
        SoportaCifrado = false,
        SoportaVolumenes = false,
        SoportaSolido = false,
        SoportaComentarioDeArchivo = false,
        SoportaMultiplesHilos = false,
        MetodosDeEscritura = Array.Empty<CompressionMethod>()
    };

    /// <summary>Construye el proveedor.</summary>
    /// <param name="registro">Logger opcional.</param>
    public IsoProvider(ILogger<IsoProvider>? registro = null)
    {
        _registro = registro ?? NullLogger<IsoProvider>.Instance;
    }

    /// <inheritdoc />
    public override async IAsyncEnumerable<ArchiveEntry> ListarAsync(
        string rutaArchivo,
        ArchiveOptions opciones,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        ArgumentNullException.ThrowIfNull(opciones);
        // The matchers are built once per listing and reused for every entry.
        IReadOnlyList<GlobMatcher> incluir = GlobMatcher.Construir(opciones.Incluir);
        IReadOnlyList<GlobMatcher> excluir = GlobMatcher.Construir(opciones.Excluir);
        await foreach (EntradaLeida leida in LeerAsync(rutaArchivo, ct).ConfigureAwait(false))
        {
            // Skipped entries are dropped before anything uses their stream opener, so no data is
            // read for them.
            if (!GlobMatcher.Seleccionada(leida.Datos.Ruta, incluir, excluir)) continue;
            yield return leida.Datos;
        }
    }

    /// <inheritdoc />
    public override async Task<ArchiveInfo> ObtenerInformacionAsync(
        string rutaArchivo,
        ArchiveOptions opciones,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        int archivos = 0;
        int carpetas = 0;
        long total = 0;
        // Walks the whole image; cancellation is checked per entry inside Recorrer.
        await foreach (EntradaLeida leida in LeerAsync(rutaArchivo, ct).ConfigureAwait(false))
        {
            // Directories add nothing to the size total. For example, files of 10 and 30 bytes
            // plus one folder give archivos 2, carpetas 1, total 40.
            if (leida.Datos.EsDirectorio) carpetas++;
            else { archivos++; total += leida.Datos.Tamano; }
        }
        // Opens the image again. If the label can't be read it comes back empty, and FormatoTexto
        // falls back to plain "ISO 9660".
        string etiqueta = EtiquetaDelVolumen(rutaArchivo);
        // The same total is reported for compressed and uncompressed sizes, because every entry is
        // marked Store.
        return new ArchiveInfo
        {
            Ruta = Path.GetFullPath(rutaArchivo),
            Formato = ArchiveFormat.Iso,
            FormatoTexto = string.IsNullOrWhiteSpace(etiqueta) ? "ISO 9660" : $"ISO 9660 '{etiqueta.Trim()}'",
            TamanoFisico = Volumenes.Tamano(rutaArchivo),
            TotalArchivos = archivos,
            TotalDirectorios = carpetas,
            TamanoTotalDescomprimido = total,
            TamanoTotalComprimido = total,
            Solido = false,
            Metodos = new[] { "Store" }
        };
    }

    /// <inheritdoc />
    public override Task<ExtractResult> ExtraerAsync(
        string rutaArchivo,
        string carpetaDestino,
        ExtractOptions opciones,
        IProgress<ArchiveProgress>? progreso = null,
        CancellationToken ct = default)
        => ExtractorComun.ExtraerAsync(LeerAsync(rutaArchivo, ct), carpetaDestino, opciones, ResumenPrevio.Desconocido, progreso, _registro, ct);

    /// <inheritdoc />
    public override Task<TestResult> ProbarAsync(
        string rutaArchivo,
        ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null,
        CancellationToken ct = default)
        => ProbadorComun.ProbarAsync(LeerAsync(rutaArchivo, ct), opciones, ResumenPrevio.Desconocido, progreso, ct);

    /// <summary>
    /// Recorre la imagen recursivamente y materializa cada entrada como
    /// <see cref="EntradaLeida"/>. Los flujos se abren bajo demanda a la
    /// llamada del callable.
    /// </summary>
    private static async IAsyncEnumerable<EntradaLeida> LeerAsync(string rutaArchivo, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // The image stream and reader live only while this enumeration runs and are disposed when
        // it ends. An entry's stream should therefore be opened before the consumer moves past the
        // end.
        Stream flujo = Abrir(rutaArchivo);
        await using (flujo.ConfigureAwait(false))
        {
            using CDReader lector = AbrirLector(flujo, rutaArchivo);
            // Recorrer is synchronous; this async wrapper only forwards its items.
            foreach (EntradaLeida leida in Recorrer(lector, lector.Root, ct))
            {
                yield return leida;
            }
        }
    }

    /// <summary>
    /// The recursion goes as deep as the directory tree.
    /// </summary>
    private static IEnumerable<EntradaLeida> Recorrer(CDReader lector, DiscUtils.DiscDirectoryInfo carpeta, CancellationToken ct)
    {
        foreach (DiscUtils.DiscFileInfo archivo in carpeta.GetFiles())
        {
            ct.ThrowIfCancellationRequested();
            // Any file whose normalized path is empty is skipped.
            string relativa = Normalizar(archivo.FullName);
            if (relativa.Length == 0) continue;
            // Timestamps are taken as UTC with a zero offset. The Abrir delegate ignores its
            // argument and calls OpenRead on the captured file every time it is invoked.
            yield return new EntradaLeida
            {
                Datos = new ArchiveEntry
                {
                    Ruta = relativa,
                    EsDirectorio = false,
                    Tamano = archivo.Length,
                    TamanoComprimido = archivo.Length,
                    TieneCrc = false,
                    Metodo = CompressionMethod.Almacenar,
                    MetodoTexto = "Store",
                    FechaModificacion = new DateTimeOffset(archivo.LastWriteTimeUtc, TimeSpan.Zero),
                    FechaCreacion = new DateTimeOffset(archivo.CreationTimeUtc, TimeSpan.Zero)
                },
                Abrir = _ => Task.FromResult<Stream>(archivo.OpenRead())
            };
        }
        // Subdirectories are visited only after all of this folder's files have been yielded.
        foreach (DiscUtils.DiscDirectoryInfo sub in carpeta.GetDirectories())
        {
            ct.ThrowIfCancellationRequested();
            string relativa = Normalizar(sub.FullName);
            // A directory with an empty normalized path gets no entry of its own, but its contents
            // are still walked below.
            if (relativa.Length > 0)
            {
                yield return new EntradaLeida
                {
                    Datos = new ArchiveEntry
                    {
                        Ruta = relativa,
                        EsDirectorio = true,
                        TieneCrc = false,
                        Metodo = CompressionMethod.Almacenar,
                        MetodoTexto = "Store",
                        FechaModificacion = new DateTimeOffset(sub.LastWriteTimeUtc, TimeSpan.Zero)
                    }
                };
            }
            // Nested entries are yielded straight after their directory's entry, so a parent
            // always comes before its children.
            foreach (EntradaLeida anidada in Recorrer(lector, sub, ct))
            {
                yield return anidada;
            }
        }
    }

    private static string Normalizar(string ruta)
    {
        // Converts backslashes to forward slashes and strips slashes at either end. For example,
        // "\DOCS\A.TXT" becomes "DOCS/A.TXT", and "\" becomes "", which the callers skip.
        return ruta.Replace('\\', '/').Trim('/');
    }

    private static string EtiquetaDelVolumen(string rutaArchivo)
    {
        // Only DravoRioException becomes an empty label; any other exception reaches
        // ObtenerInformacionAsync.
        try
        {
            using Stream flujo = Abrir(rutaArchivo);
            using CDReader lector = AbrirLector(flujo, rutaArchivo);
            return lector.VolumeLabel ?? string.Empty;
        }
        catch (DravoRioException)
        {
            return string.Empty;
        }
    }

    /// <summary>Abre la imagen ISO para lectura.</summary>
    private static Stream Abrir(string rutaArchivo) => Volumenes.AbrirLectura(rutaArchivo);

    private static CDReader AbrirLector(Stream flujo, string rutaArchivo)
    {
        try
        {
            // The two true arguments turn on Joliet names and hide the ";1"-style version suffixes
            // on file names.
            return new CDReader(flujo, true, true);
        }
        catch (Exception excepcion) when (excepcion is IOException or InvalidDataException or InvalidOperationException or IndexOutOfRangeException)
        {
            // The message names only the file, not the full path, and the original exception is
            // kept as the inner exception.
            throw new ArchiveCorruptException($"No se pudo leer la imagen ISO '{Path.GetFileName(rutaArchivo)}': {excepcion.Message}", excepcion);
        }
    }
}
