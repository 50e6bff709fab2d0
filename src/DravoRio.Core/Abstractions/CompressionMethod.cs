namespace DravoRio.Core.Abstractions
{
    /// <summary>Método de compresión utilizado en una entrada o solicitado en una operación.</summary>
    public enum CompressionMethod
    {
        /// <summary>Sin compresión (almacenado).</summary>
        Almacenar,

        /// <summary>Deflate (estándar en ZIP, gzip, etc.).</summary>
        Deflate,

        /// <summary>Deflate de 64 KB de ventana (extensión ZIP).</summary>
        Deflate64,

        /// <summary>Bzip2.</summary>
        Bzip2,

        /// <summary>LZMA clásico (7-Zip antiguo).</summary>
        Lzma,

        /// <summary>LZMA2 (7-Zip moderno, XZ).</summary>
        Lzma2,

        /// <summary>PPMd (7-Zip, también usado en algunos ZIP).</summary>
        Ppmd,

        /// <summary>Zstandard (cada vez más usado en ZIP).</summary>
        Zstd,

        /// <summary>XZ.</summary>
        Xz,

        /// <summary>Método no identificado o propietario.</summary>
        Desconocido = 1000,
    }
}
