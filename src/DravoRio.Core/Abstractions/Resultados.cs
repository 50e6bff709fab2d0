namespace DravoRio.Core.Abstractions;

/// <summary>Un problema encontrado en una entrada; <paramref name="Entrada"/> vacía es el archivo entero.</summary>
public sealed record ArchiveIssue(IssueSeverity Gravedad, string Entrada, string Mensaje);

/// <summary>Resultado de añadir, actualizar, eliminar o renombrar.</summary>
public sealed record AddResult
{
    /// <summary>Entradas nuevas.</summary>
    public int EntradasAgregadas { get; init; }

    /// <summary>Entradas reemplazadas, eliminadas o renombradas.</summary>
    public int EntradasActualizadas { get; init; }

    /// <summary>Entradas que no se tocaron.</summary>
    public int EntradasOmitidas { get; init; }

    /// <summary>Bytes leídos de los orígenes.</summary>
    public long BytesLeidos { get; init; }

    /// <summary>Tamaño final del archivo.</summary>
    public long BytesEscritos { get; init; }

    /// <summary>Incidencias.</summary>
    public IReadOnlyList<ArchiveIssue> Incidencias { get; init; } = [];

    /// <summary>Alguna incidencia es un error.</summary>
    public bool HuboErrores => Incidencias.Any(i => i.Gravedad == IssueSeverity.Error);
}

/// <summary>Resultado de extraer.</summary>
public sealed record ExtractResult
{
    /// <summary>Ficheros escritos.</summary>
    public int ArchivosExtraidos { get; init; }

    /// <summary>Carpetas creadas.</summary>
    public int DirectoriosCreados { get; init; }

    /// <summary>Entradas que no se extrajeron.</summary>
    public int EntradasOmitidas { get; init; }

    /// <summary>Bytes escritos.</summary>
    public long BytesEscritos { get; init; }

    /// <summary>Se canceló a petición del usuario.</summary>
    public bool Cancelado { get; init; }

    /// <summary>Incidencias.</summary>
    public IReadOnlyList<ArchiveIssue> Incidencias { get; init; } = [];

    /// <summary>Alguna incidencia es un error.</summary>
    public bool HuboErrores => Incidencias.Any(i => i.Gravedad == IssueSeverity.Error);
}
