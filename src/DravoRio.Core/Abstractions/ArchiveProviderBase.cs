/*
 * Gives format providers a shared base for IArchiveProvider. Each provider must supply its
 * capabilities, listing, summary, extraction and testing; the five write operations (add, update,
 * delete, rename, comment) are virtual and, unless overridden, throw an UnsupportedFormatException
 * built by NoSoportado. Because these are expression-bodied throws in non-async methods, the
 * exception is raised at the call itself, before any task exists to await. Maneja and
 * PuedeCrearComo both read Capacidades, so a provider's capabilities record decides which detected
 * format it claims and which extensions it can create. PuedeCrearComo needs PuedeCrear set and the
 * extension listed, compared ignoring case, so ".TAR.GZ" matches ".tar.gz".
 */
using DravoRio.Core.Exceptions;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;

namespace DravoRio.Core.Abstractions;

/// <summary>
/// Base de los proveedores: las operaciones de escritura que un formato no sobrescribe fallan con
/// <see cref="UnsupportedFormatException"/>.
/// </summary>
public abstract class ArchiveProviderBase : IArchiveProvider
{
    /// <inheritdoc />
    public abstract ArchiveCapabilities Capacidades { get; }

    /// <inheritdoc />
    public virtual bool Maneja(ArchiveFormat formato) => formato == Capacidades.Formato;

    /// <inheritdoc />
    public virtual bool PuedeCrearComo(string extensionConPunto)
        => Capacidades.PuedeCrear
           && Capacidades.Extensiones.Contains(extensionConPunto, StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public abstract IAsyncEnumerable<ArchiveEntry> ListarAsync(
        string rutaArchivo, ArchiveOptions opciones, CancellationToken ct = default);

    /// <inheritdoc />
    public abstract Task<ArchiveInfo> ObtenerInformacionAsync(
        string rutaArchivo, ArchiveOptions opciones, CancellationToken ct = default);

    /// <inheritdoc />
    public abstract Task<ExtractResult> ExtraerAsync(
        string rutaArchivo, string carpetaDestino, ExtractOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default);

    /// <inheritdoc />
    public abstract Task<TestResult> ProbarAsync(
        string rutaArchivo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default);

    /// <inheritdoc />
    public virtual Task<AddResult> AgregarAsync(
        string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => throw NoSoportado("crear ni anadir entradas");

    /// <inheritdoc />
    public virtual Task<AddResult> ActualizarAsync(
        string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => throw NoSoportado("actualizar entradas");

    /// <inheritdoc />
    public virtual Task<AddResult> EliminarAsync(
        string rutaArchivo, IReadOnlyList<string> mascaras, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => throw NoSoportado("eliminar entradas");

    /// <inheritdoc />
    public virtual Task<AddResult> RenombrarAsync(
        string rutaArchivo, string nombreViejo, string nombreNuevo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => throw NoSoportado("renombrar entradas");

    /// <inheritdoc />
    public virtual Task EstablecerComentarioAsync(
        string rutaArchivo, string? comentario, ArchiveOptions opciones, CancellationToken ct = default)
        => throw NoSoportado("guardar comentarios");

    /// <summary>
    /// Puts the operation phrase and Capacidades.Nombre into the message and also copies the name
    /// into the exception's Formato property. For example, "eliminar entradas" with a provider
    /// named "TAR" gives "DravoRio no puede eliminar entradas en archivos TAR." with Formato set to
    /// "TAR".
    /// </summary>
    private UnsupportedFormatException NoSoportado(string operacion)
        => new($"DravoRio no puede {operacion} en archivos {Capacidades.Nombre}.") { Formato = Capacidades.Nombre };
}
