using System.IO.Compression;
using DravoRio.Core.Abstractions;
using SharpCompress.Common;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.Lzw;
using SharpCompress.Compressors.Xz;
using SharpCompress.Compressors.ZStandard;
using ModoDeSharpCompress = SharpCompress.Compressors.CompressionMode;

namespace DravoRio.Core.Formats.Tar;

/// <summary>
/// La capa de compresión que envuelve a un tar (o a un fichero suelto): gzip, bzip2, xz, zstd y
/// compress de Unix. Solo gzip, bzip2 y zstd se pueden escribir; xz y .Z son de solo lectura.
/// </summary>
internal static class TarCompresionExterna
{
    /// <summary>Si hay decodificador para esta capa.</summary>
    public static bool PuedeDescomprimir(ArchiveFormat formato)
        => formato is ArchiveFormat.Gzip or ArchiveFormat.Bzip2 or ArchiveFormat.Xz
            or ArchiveFormat.Zstd or ArchiveFormat.CompressZ;

    /// <summary>Si hay codificador para esta capa.</summary>
    public static bool PuedeComprimir(ArchiveFormat formato)
        => formato is ArchiveFormat.Gzip or ArchiveFormat.Bzip2 or ArchiveFormat.Zstd;

    /// <summary>Nombre corto de la capa ("gzip", "bzip2"…), el que se muestra como método.</summary>
    public static string Nombre(ArchiveFormat formato) => formato switch
    {
        ArchiveFormat.Gzip => "gzip",
        ArchiveFormat.Bzip2 => "bzip2",
        ArchiveFormat.Xz => "xz",
        ArchiveFormat.Zstd => "zstd",
        ArchiveFormat.CompressZ => "compress",
        ArchiveFormat.Lz4 => "lz4",
        _ => "Store",
    };

    /// <summary>Método que se informa en las entradas de un tar con esta capa.</summary>
    public static CompressionMethod Metodo(ArchiveFormat formato) => formato switch
    {
        ArchiveFormat.Tar => CompressionMethod.Almacenar,
        ArchiveFormat.Gzip => CompressionMethod.Deflate,
        ArchiveFormat.Bzip2 => CompressionMethod.Bzip2,
        ArchiveFormat.Xz => CompressionMethod.Xz,
        ArchiveFormat.Zstd => CompressionMethod.Zstd,
        _ => CompressionMethod.Desconocido,
    };

    /// <summary>
    /// Flujo que descomprime <paramref name="capa"/> y la cierra al cerrarse. Los errores de la
    /// biblioteca salen como <see cref="InvalidDataException"/>.
    /// </summary>
    public static Stream Descomprimir(Stream capa, ArchiveFormat formato)
    {
        ArgumentNullException.ThrowIfNull(capa);
        // Some decoders read their header in the constructor, so creating them is translated too.
        var decodificador = Traducir<Stream>(() => formato switch
        {
            // The framework's gzip checks the trailer CRC while reading, reads concatenated members
            // and, unlike the library's, does not throw when closed before the end.
            ArchiveFormat.Gzip => new GZipStream(capa, CompressionMode.Decompress, leaveOpen: true),
            ArchiveFormat.Bzip2 => new BZip2Stream(capa, ModoDeSharpCompress.Decompress, true),
            ArchiveFormat.Xz => new XZStream(capa),
            ArchiveFormat.Zstd => new DecompressionStream(capa),
            ArchiveFormat.CompressZ => new LzwStream(capa),
            _ => throw new NotSupportedException($"DravoRio no sabe descomprimir {Nombre(formato)}."),
        });
        return new FlujoTraducido(decodificador, capa);
    }

    /// <summary>
    /// Flujo que comprime hacia <paramref name="destino"/>; al cerrarlo termina la capa. El destino
    /// lo cierra quien lo abrió.
    /// </summary>
    public static Stream Comprimir(Stream destino, ArchiveFormat formato, DravonixCompressionLevel nivel)
    {
        ArgumentNullException.ThrowIfNull(destino);
        var indice = (int)nivel;
        return formato switch
        {
            // Levels 0 (store), 1, 6, 7, 8 and 9 for Almacenar..Maximo.
            ArchiveFormat.Gzip => new GZipStream(destino,
                new ZLibCompressionOptions { CompressionLevel = indice <= 1 ? indice : indice + 4 }, leaveOpen: true),
            // bzip2 has no level knob in the library: it always uses 900 KB blocks.
            ArchiveFormat.Bzip2 => new BZip2Stream(destino, ModoDeSharpCompress.Compress, false),
            ArchiveFormat.Zstd => new CompressionStream(destino, NivelesDeZstd[Math.Clamp(indice, 0, 5)]),
            _ => throw new NotSupportedException($"DravoRio no sabe comprimir {Nombre(formato)}."),
        };
    }

    private static readonly int[] NivelesDeZstd = [1, 1, 3, 9, 15, 19];

    private static T Traducir<T>(Func<T> accion)
    {
        try
        {
            return accion();
        }
        catch (Exception ex) when (EsDeLaBiblioteca(ex))
        {
            throw new InvalidDataException("Los datos comprimidos estan danados: " + ex.Message, ex);
        }
    }

    // The bzip2 decoder signals bad data with InvalidOperationException and others may index past
    // their tables on garbage; both mean damaged input here.
    private static bool EsDeLaBiblioteca(Exception ex)
        => ex is SharpCompressException or InvalidOperationException or IndexOutOfRangeException;

    /// <summary>Lectura que traduce los errores del decodificador y cierra también la capa.</summary>
    private sealed class FlujoTraducido(Stream decodificador, Stream capa) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            try
            {
                return decodificador.Read(buffer);
            }
            // The framework's gzip reports bad data with a misleading "unsupported method" text.
            catch (Exception ex) when (EsDeLaBiblioteca(ex) || ex is InvalidDataException)
            {
                throw new InvalidDataException(
                    "Los datos comprimidos estan danados" + (EsDeLaBiblioteca(ex) ? ": " + ex.Message : "."), ex);
            }
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A decoder closed before its end may complain; the data it gave was already used.
                try { decodificador.Dispose(); }
                catch (Exception ex) when (EsDeLaBiblioteca(ex)) { }
                capa.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
