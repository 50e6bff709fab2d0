namespace DravoRio.Core.Abstractions;

/// <summary>Resumen de un archivo.</summary>
public sealed record ArchiveInfo
{
    /// <summary>Ruta del archivo.</summary>
    public string Ruta { get; init; } = "";

    /// <summary>Formato detectado.</summary>
    public ArchiveFormat Formato { get; init; }

    /// <summary>Formato para mostrar (p. ej. "tar.gz").</summary>
    public string FormatoTexto { get; init; } = "";

    /// <summary>Tamaño en disco (todos los volúmenes).</summary>
    public long TamanoFisico { get; init; }

    /// <summary>Número de ficheros.</summary>
    public int TotalArchivos { get; init; }

    /// <summary>Número de carpetas.</summary>
    public int TotalDirectorios { get; init; }

    /// <summary>Suma de tamaños originales.</summary>
    public long TamanoTotalDescomprimido { get; init; }

    /// <summary>Suma de tamaños comprimidos.</summary>
    public long TamanoTotalComprimido { get; init; }

    /// <summary>Compresión sólida.</summary>
    public bool Solido { get; init; }

    /// <summary>Alguna entrada está cifrada.</summary>
    public bool TieneEntradasCifradas { get; init; }

    /// <summary>Los nombres también están cifrados.</summary>
    public bool NombresCifrados { get; init; }

    /// <summary>Está partido en volúmenes.</summary>
    public bool EsMultivolumen { get; init; }

    /// <summary>Número de volúmenes.</summary>
    public int TotalVolumenes { get; init; } = 1;

    /// <summary>Lleva registro de recuperación.</summary>
    public bool TieneRegistroDeRecuperacion { get; init; }

    /// <summary>Métodos de compresión usados.</summary>
    public IReadOnlyList<string> Metodos { get; init; } = [];

    /// <summary>Comentario del archivo, si lo tiene.</summary>
    public string? Comentario { get; init; }

    /// <summary>Ahorro en porcentaje sobre los totales; 0 sin tamaño.</summary>
    public double Ratio => TamanoTotalDescomprimido <= 0
        ? 0
        : (1 - (double)TamanoTotalComprimido / TamanoTotalDescomprimido) * 100;
}
