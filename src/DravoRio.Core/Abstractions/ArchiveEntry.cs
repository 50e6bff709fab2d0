namespace DravoRio.Core.Abstractions;

/// <summary>Una entrada de un archivo, tal como la describe su cabecera.</summary>
public sealed record ArchiveEntry
{
    /// <summary>Ruta dentro del archivo, con '/' y sin '/' final.</summary>
    public required string Ruta { get; init; }

    /// <summary>Es una carpeta.</summary>
    public bool EsDirectorio { get; init; }

    /// <summary>Tamaño descomprimido.</summary>
    public long Tamano { get; init; }

    /// <summary>Tamaño comprimido.</summary>
    public long TamanoComprimido { get; init; }

    /// <summary>El formato informa del tamaño comprimido de cada entrada.</summary>
    public bool TamanoComprimidoConocido { get; init; } = true;

    /// <summary>CRC-32 guardado.</summary>
    public uint Crc32 { get; init; }

    /// <summary>La entrada guarda CRC-32.</summary>
    public bool TieneCrc { get; init; }

    /// <summary>Método de compresión.</summary>
    public CompressionMethod Metodo { get; init; }

    /// <summary>Nombre del método para mostrar.</summary>
    public string? MetodoTexto { get; init; }

    /// <summary>Los datos están cifrados.</summary>
    public bool Cifrado { get; init; }

    /// <summary>Fecha de modificación.</summary>
    public DateTimeOffset? FechaModificacion { get; init; }

    /// <summary>Fecha de creación.</summary>
    public DateTimeOffset? FechaCreacion { get; init; }

    /// <summary>Fecha de último acceso.</summary>
    public DateTimeOffset? FechaAcceso { get; init; }

    /// <summary>Permisos Unix, si los guarda.</summary>
    public int? ModoUnix { get; init; }

    /// <summary>Atributos de Windows, si los guarda.</summary>
    public FileAttributes? AtributosWindows { get; init; }

    /// <summary>Es un enlace simbólico.</summary>
    public bool EsEnlaceSimbolico { get; init; }

    /// <summary>Ahorro en porcentaje: (1 − comprimido/original) × 100; 0 sin tamaño.</summary>
    public double Ratio => Tamano <= 0 ? 0 : (1 - (double)TamanoComprimido / Tamano) * 100;
}
