/*
 * Exposes TAR archives to the shared provider contract by handing every operation to TarNucleo,
 * ExtractorComun or ProbadorComun, each time with ArchiveFormat.Tar. Reading, extraction and
 * testing all consume the same async entry sequence from TarNucleo.LeerAsync. Listing adds include
 * and exclude glob filtering on top of that sequence. The one logger held by the instance is
 * shared by extraction and the four modifying operations.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Formats.Comun;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;
using DravoRio.Core.Util;

namespace DravoRio.Core.Formats.Tar;

/// <summary>
/// Proveedor del formato TAR.
///
/// Escribir un TAR consiste en poner bloques de 512 bytes uno tras otro; no hay índice, no
/// hay comprimido ni hay cifrado. Por eso las capacidades declaran en "no" el cifrado, los
/// volúmenes, el modo sólido, el comentario y los múltiples hilos, y solo admiten almacenar.
/// </summary>
public sealed class TarProvider : ArchiveProviderBase
{
    /// <summary>
    /// Never null once the constructor has run, so the calls below can pass it on without checks.
    /// </summary>
    private readonly ILogger<TarProvider> _registro;

    public TarProvider(ILogger<TarProvider>? registro = null)
    {
        // Falls back to the no-op logger so callers may build the provider without logging.
        _registro = registro ?? NullLogger<TarProvider>.Instance;
    }

    /// <summary>
    /// Built once per provider instance by the property initializer, so every read returns the same
    /// object.
    /// </summary>
    public override ArchiveCapabilities Capacidades { get; } = new()
    {
        Formato = ArchiveFormat.Tar,
        Nombre = "tar",
        Extensiones = [".tar"],
        PuedeListar = true,
        PuedeExtraer = true,
        PuedeCrear = true,
        PuedeActualizar = true,
        PuedeEliminar = true,
        PuedeRenombrar = true,
        PuedeProbar = true,
        SoportaCifrado = false,
        SoportaVolumenes = false,
        SoportaSolido = false,
        SoportaComentarioDeArchivo = false,
        SoportaMultiplesHilos = false,
        MetodosDeEscritura = [CompressionMethod.Almacenar],
    };

    public override async IAsyncEnumerable<ArchiveEntry> ListarAsync(
        string rutaArchivo,
        ArchiveOptions opciones,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Because this is an async iterator, these argument checks run only when enumeration
        // starts, not when the method is called.
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        ArgumentNullException.ThrowIfNull(opciones);

        // Both matchers are built once per listing call and reused for every entry rather than
        // rebuilt per path.
        var incluir = GlobMatcher.Construir(opciones.Incluir);
        var excluir = GlobMatcher.Construir(opciones.Excluir);
        await foreach (var leida in TarNucleo.LeerAsync(rutaArchivo, ArchiveFormat.Tar, ct)
                           .ConfigureAwait(false))
        {
            // Filtering uses the entry's stored path, so non-matching entries are still read from
            // the archive but are not yielded.
            if (!GlobMatcher.Seleccionada(leida.Datos.Ruta, incluir, excluir)) continue;
            yield return leida.Datos;
        }
    }

    /// <summary>
    /// The options argument is not used here; only the path, format and the display name "tar"
    /// reach TarNucleo.
    /// </summary>
    public override Task<ArchiveInfo> ObtenerInformacionAsync(
        string rutaArchivo, ArchiveOptions opciones, CancellationToken ct = default)
        => TarNucleo.InformacionAsync(rutaArchivo, ArchiveFormat.Tar, ArchiveFormat.Tar, "tar", ct);

    /// <summary>
    /// The entry sequence is passed unenumerated, with ResumenPrevio.Desconocido because no totals
    /// are computed before extraction starts.
    /// </summary>
    public override Task<ExtractResult> ExtraerAsync(
        string rutaArchivo, string carpetaDestino, ExtractOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => ExtractorComun.ExtraerAsync(
            TarNucleo.LeerAsync(rutaArchivo, ArchiveFormat.Tar, ct), carpetaDestino, opciones,
            ResumenPrevio.Desconocido, progreso, _registro, ct);

    /// <summary>
    /// Same reader and unknown summary as extraction, but testing receives no logger.
    /// </summary>
    public override Task<TestResult> ProbarAsync(
        string rutaArchivo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => ProbadorComun.ProbarAsync(
            TarNucleo.LeerAsync(rutaArchivo, ArchiveFormat.Tar, ct), opciones, ResumenPrevio.Desconocido, progreso, ct);

    /// <summary>
    /// Adding, updating, deleting and renaming all delegate to TarNucleo with the same format and
    /// this provider's logger.
    /// </summary>
    public override Task<AddResult> AgregarAsync(
        string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => TarNucleo.AgregarAsync(rutaArchivo, ArchiveFormat.Tar, rutasOrigen, opciones, progreso, _registro, ct);

    public override Task<AddResult> ActualizarAsync(
        string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => TarNucleo.ActualizarAsync(rutaArchivo, ArchiveFormat.Tar, rutasOrigen, opciones, progreso, _registro, ct);

    public override Task<AddResult> EliminarAsync(
        string rutaArchivo, IReadOnlyList<string> mascaras, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => TarNucleo.EliminarAsync(rutaArchivo, ArchiveFormat.Tar, mascaras, opciones, progreso, _registro, ct);

    public override Task<AddResult> RenombrarAsync(
        string rutaArchivo, string nombreViejo, string nombreNuevo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => TarNucleo.RenombrarAsync(rutaArchivo, ArchiveFormat.Tar, nombreViejo, nombreNuevo,
            opciones, progreso, _registro, ct);
}
