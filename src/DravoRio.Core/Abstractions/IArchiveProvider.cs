using DravoRio.Core.Options;
using DravoRio.Core.Progress;

namespace DravoRio.Core.Abstractions;

/// <summary>
/// Lo que sabe hacer un formato de archivo: listar, informar, probar, extraer y, si lo admite, escribir.
/// </summary>
public interface IArchiveProvider
{
    /// <summary>Qué admite el formato y qué no.</summary>
    ArchiveCapabilities Capacidades { get; }

    /// <summary>Si este proveedor se hace cargo del formato detectado.</summary>
    bool Maneja(ArchiveFormat formato);

    /// <summary>Si sabe crear un archivo con esa extensión (con punto, p. ej. ".tar.gz").</summary>
    bool PuedeCrearComo(string extensionConPunto);

    /// <summary>Enumera las entradas del archivo.</summary>
    IAsyncEnumerable<ArchiveEntry> ListarAsync(string rutaArchivo, ArchiveOptions opciones, CancellationToken ct = default);

    /// <summary>Resumen del archivo: totales, métodos, banderas y comentario.</summary>
    Task<ArchiveInfo> ObtenerInformacionAsync(string rutaArchivo, ArchiveOptions opciones, CancellationToken ct = default);

    /// <summary>Extrae las entradas en una carpeta.</summary>
    Task<ExtractResult> ExtraerAsync(string rutaArchivo, string carpetaDestino, ExtractOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default);

    /// <summary>Comprueba la integridad de las entradas.</summary>
    Task<TestResult> ProbarAsync(string rutaArchivo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default);

    /// <summary>Añade ficheros y carpetas, creando el archivo si no existe.</summary>
    Task<AddResult> AgregarAsync(string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default);

    /// <summary>Actualiza el archivo según <see cref="ArchiveOptions.ModoDeActualizacion"/>.</summary>
    Task<AddResult> ActualizarAsync(string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default);

    /// <summary>Elimina las entradas que casan con alguna máscara.</summary>
    Task<AddResult> EliminarAsync(string rutaArchivo, IReadOnlyList<string> mascaras, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default);

    /// <summary>Renombra una entrada, o una carpeta con todo su contenido.</summary>
    Task<AddResult> RenombrarAsync(string rutaArchivo, string nombreViejo, string nombreNuevo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default);

    /// <summary>Pone o quita (con <c>null</c>) el comentario del archivo.</summary>
    Task EstablecerComentarioAsync(string rutaArchivo, string? comentario, ArchiveOptions opciones, CancellationToken ct = default);
}
