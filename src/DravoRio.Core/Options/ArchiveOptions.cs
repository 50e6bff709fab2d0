using DravoRio.Core.Abstractions;

namespace DravoRio.Core.Options;

/// <summary>Opciones de lectura y escritura de un archivo.</summary>
public record ArchiveOptions
{
    /// <summary>Opciones por omisión.</summary>
    public static ArchiveOptions Predeterminadas { get; } = new();

    /// <summary>Máscaras de las entradas que entran; vacía, todas.</summary>
    public IReadOnlyList<string> Incluir { get; init; } = [];

    /// <summary>Máscaras de las entradas que no entran.</summary>
    public IReadOnlyList<string> Excluir { get; init; } = [];

    /// <summary>Contraseña para leer o cifrar.</summary>
    public string? Contrasena { get; init; }

    /// <summary>Carpeta desde la que se calculan las rutas relativas.</summary>
    public string? CarpetaBase { get; init; }

    /// <summary>Incluir ficheros ocultos al recoger orígenes.</summary>
    public bool IncluirOcultos { get; init; }

    /// <summary>Recorrer subcarpetas.</summary>
    public bool Recursivo { get; init; } = true;

    /// <summary>Seguir enlaces simbólicos al recoger orígenes.</summary>
    public bool SeguirEnlaces { get; init; }

    /// <summary>Qué rutas se guardan.</summary>
    public PathMode ModoDeRutas { get; init; }

    /// <summary>Nivel de compresión.</summary>
    public DravonixCompressionLevel Nivel { get; init; } = DravonixCompressionLevel.Normal;

    /// <summary>Método de compresión; <c>null</c>, el del formato.</summary>
    public CompressionMethod? Metodo { get; init; }

    /// <summary>Compresión sólida.</summary>
    public bool Solido { get; init; }

    /// <summary>Hilos de compresión; <c>null</c>, los del equipo.</summary>
    public int? Hilos { get; init; }

    /// <summary>Comentario del archivo nuevo.</summary>
    public string? Comentario { get; init; }

    /// <summary>Tamaño de cada volumen en bytes; <c>null</c>, un solo archivo.</summary>
    public long? TamanoVolumen { get; init; }

    /// <summary>Cifrar también los nombres.</summary>
    public bool CifrarNombres { get; init; }

    /// <summary>Cómo se actualiza un archivo existente.</summary>
    public UpdateMode ModoDeActualizacion { get; init; }
}
