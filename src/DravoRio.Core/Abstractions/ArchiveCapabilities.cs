namespace DravoRio.Core.Abstractions;

/// <summary>Qué admite un formato en DravoRio.</summary>
public sealed record ArchiveCapabilities
{
    /// <summary>Formato que describe.</summary>
    public ArchiveFormat Formato { get; init; }

    /// <summary>Nombre para mostrar.</summary>
    public string Nombre { get; init; } = "";

    /// <summary>Extensiones que crea, con punto.</summary>
    public IReadOnlyList<string> Extensiones { get; init; } = [];

    /// <summary>Sabe listar.</summary>
    public bool PuedeListar { get; init; }

    /// <summary>Sabe extraer.</summary>
    public bool PuedeExtraer { get; init; }

    /// <summary>Sabe crear archivos nuevos.</summary>
    public bool PuedeCrear { get; init; }

    /// <summary>Sabe actualizar entradas.</summary>
    public bool PuedeActualizar { get; init; }

    /// <summary>Sabe eliminar entradas.</summary>
    public bool PuedeEliminar { get; init; }

    /// <summary>Sabe renombrar entradas.</summary>
    public bool PuedeRenombrar { get; init; }

    /// <summary>Sabe probar la integridad.</summary>
    public bool PuedeProbar { get; init; }

    /// <summary>Admite entradas cifradas.</summary>
    public bool SoportaCifrado { get; init; }

    /// <summary>Admite cifrar también los nombres.</summary>
    public bool SoportaCifradoDeNombres { get; init; }

    /// <summary>Admite partir en volúmenes.</summary>
    public bool SoportaVolumenes { get; init; }

    /// <summary>Admite compresión sólida.</summary>
    public bool SoportaSolido { get; init; }

    /// <summary>Admite comentario de archivo.</summary>
    public bool SoportaComentarioDeArchivo { get; init; }

    /// <summary>Aprovecha varios hilos.</summary>
    public bool SoportaMultiplesHilos { get; init; }

    /// <summary>Métodos con los que sabe escribir.</summary>
    public IReadOnlyList<CompressionMethod> MetodosDeEscritura { get; init; } = [];
}
