namespace DravoRio.Core.Abstractions
{
    /// <summary>Formato de archivo comprimido reconocido.</summary>
    public enum ArchiveFormat
    {
        /// <summary>Formato no identificado.</summary>
        Desconocido = 0,

        /// <summary>ZIP.</summary>
        Zip = 1,

        /// <summary>7z.</summary>
        SevenZip = 2,

        /// <summary>RAR versión 4.</summary>
        Rar4 = 3,

        /// <summary>RAR versión 5.</summary>
        Rar5 = 4,

        /// <summary>Tar.</summary>
        Tar = 5,

        /// <summary>Gzip.</summary>
        Gzip = 6,

        /// <summary>Bzip2.</summary>
        Bzip2 = 7,

        /// <summary>XZ.</summary>
        Xz = 8,

        /// <summary>Zstandard.</summary>
        Zstd = 9,

        /// <summary>LZ4.</summary>
        Lz4 = 10,

        /// <summary>Compress de Unix (.Z).</summary>
        CompressZ = 11,

        /// <summary>Imagen ISO 9660.</summary>
        Iso = 12,

        /// <summary>Cabinet.</summary>
        Cab = 13,

        /// <summary>ARJ.</summary>
        Arj = 14,

        /// <summary>LZH.</summary>
        Lzh = 15,

        /// <summary>Documento compuesto.</summary>
        CompoundFile = 16,
    }
}
