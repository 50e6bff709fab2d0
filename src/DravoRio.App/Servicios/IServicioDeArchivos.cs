using DravoRio.Core.Abstractions;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;

namespace DravoRio.App.Servicios;

/// <summary>
/// Lo que la ventana pide a los archivos comprimidos: leer, extraer, agregar, eliminar, probar,
/// reparar y convertir, sin saber nada del motor que lo hace.
/// </summary>
public interface IServicioDeArchivos
{
    /// <summary>Los datos generales del archivo.</summary>
    Task<ArchiveInfo> InformacionAsync(string ruta, string? contrasena, CancellationToken ct);

    /// <summary>Todas las entradas del archivo, ya leídas.</summary>
    Task<IReadOnlyList<ArchiveEntry>> ListarAsync(string ruta, string? contrasena, CancellationToken ct);

    /// <summary>Extrae en <paramref name="destino"/> lo que digan las opciones.</summary>
    Task<ExtractResult> ExtraerAsync(string ruta, string destino, ExtractOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default);

    /// <summary>Agrega los orígenes al archivo, creándolo si no existe.</summary>
    Task<AddResult> AgregarAsync(string ruta, IReadOnlyList<string> origenes, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default);

    /// <summary>Quita del archivo las entradas que coincidan con las máscaras.</summary>
    Task<AddResult> EliminarAsync(string ruta, IReadOnlyList<string> mascaras, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default);

    /// <summary>Comprueba la integridad del archivo.</summary>
    Task<TestResult> ProbarAsync(string ruta, string? contrasena,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default);

    /// <summary>Intenta arreglar el archivo con su registro de recuperación o, si no lo tiene, reconstruyéndolo.</summary>
    Task<ResultadoDeArreglo> RepararAsync(string ruta, CancellationToken ct);

    /// <summary>Pasa el archivo a otro formato, según la extensión de <paramref name="destino"/>.</summary>
    Task<ResultadoDeConversion> ConvertirAsync(string ruta, string destino, string? contrasena, CancellationToken ct);

    /// <summary>Las extensiones que se saben escribir (".zip", ".7z", ".tar.gz"...).</summary>
    IReadOnlyList<string> ExtensionesDeEscritura();
}
