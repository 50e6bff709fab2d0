using System.Buffers.Binary;
using System.IO.Compression;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.IO;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.LZMA;

namespace DravoRio.Core.Formats.SevenZip;

/// <summary>El identificador de un coder, sus propiedades y como montar su codificador de escritura.</summary>
/// <remarks>
/// El codificador de escritura no recibe el flujo del archivo sino uno ya protegido (<see cref="FlujoProtegido"/>).
/// </remarks>
internal sealed record CoderDeSieteZip(byte[] Id, byte[] Propiedades, CompressionMethod Metodo, Func<Stream, Stream> Envolver);

/// <summary>Los coders que DravoRio sabe escribir.</summary>
/// <remarks>
/// LZMA es el metodo por defecto. LZMA2 no esta aqui porque necesita un encoder que no existe todavia.
/// </remarks>
internal static class SieteZipCoders
{
    private const int LzmaLc = 3;
    private const int LzmaLp = 0;
    private const int LzmaPb = 2;

    /// <summary>El metodo que DravoRio escribe si no le piden ninguno.</summary>
    /// <remarks>
    /// Si el metodo se ha dado explicito y el formato no lo escribe, <see cref="Elegir"/> lo dice en lugar de comprimir
    /// de otra manera.
    /// </remarks>
    public const CompressionMethod MetodoPredeterminado = CompressionMethod.Lzma;

    /// <summary>Monta el coder para el metodo pedido a un nivel exacto.</summary>
    public static CoderDeSieteZip Elegir(CompressionMethod? metodo, DravonixCompressionLevel nivel)
    {
        // The store level takes precedence over any method, even an explicit one. A request for
        // LZMA2 or PPMd at this level returns Copy instead of throwing.
        if (nivel == DravonixCompressionLevel.Almacenar)
        {
            return Copy();
        }

        // A null method means LZMA. Only the values listed in MetodosDeEscritura get past this
        // switch without throwing.
        switch (metodo ?? MetodoPredeterminado)
        {
            case CompressionMethod.Almacenar:
                return Copy();
            case CompressionMethod.Lzma:
                return Lzma(nivel);
            case CompressionMethod.Bzip2:
                return Bzip2();
            case CompressionMethod.Deflate:
                return Deflate(nivel);
            case CompressionMethod.Lzma2:
                throw NoSeEscribe("LZMA2", "necesita un encoder propio. "
                    + "Usa LZMA, que comprime practicamente igual");
            case CompressionMethod.Ppmd:
                throw NoSeEscribe("PPMd", "el 7z usa la variante H y la unica implementacion disponible solo comprime "
                    + "la variante I del ZIP");
            default:
                throw NoSeEscribe((metodo ?? CompressionMethod.Lzma).ToString(), "el formato 7z no lo admite o "
                    + "DravoRio todavia no lo escribe");
        }
    }

    /// <summary>
    /// Copy has no properties, but it still wraps the destination in FlujoProtegido like every
    /// other coder.
    /// </summary>
    private static CoderDeSieteZip Copy() => new(
        SieteZipConstantes.CoderCopy.ToArray(),
        [],
        CompressionMethod.Almacenar,
        destino => new FlujoProtegido(destino));

    /// <remarks>
    /// Las propiedades de un coder de LZMA llevan cinco bytes: el primero con lc, lp y pb codificados
    /// ((pb * 5 + lp) * 9 + lc), y despues el diccionario en little-endian. lc = 3, lp = 0, pb = 2 son los valores de 7-Zip.
    /// </remarks>
    private static CoderDeSieteZip Lzma(DravonixCompressionLevel nivel)
    {
        var diccionario = DiccionarioLzma(nivel);
        // Levels ordered at or below Rapido use 32 fast bytes. All others use 64.
        var palabrasRapidas = nivel <= DravonixCompressionLevel.Rapido ? 32 : 64;

        var propiedades = new byte[5];
        // With lc = 3, lp = 0, pb = 2: (2 * 5 + 0) * 9 + 3 = 93, that is 0x5D.
        propiedades[0] = (byte)((LzmaPb * 5 + LzmaLp) * 9 + LzmaLc);
        // Bytes 1 to 4 hold the dictionary size. At Normal, 1 << 20 = 0x00100000 is written as 00
        // 00 10 00. The encoder gets the same size, so the header matches the stream.
        BinaryPrimitives.WriteInt32LittleEndian(propiedades.AsSpan(1), diccionario);

        return new(
            SieteZipConstantes.CoderLzma.ToArray(),
            propiedades,
            CompressionMethod.Lzma,
            destino => new LzmaStream(
                new LzmaEncoderProperties(false, diccionario, palabrasRapidas),
                false,
                new FlujoProtegido(destino)));
    }

    private static CoderDeSieteZip Bzip2() => new(
        SieteZipConstantes.CoderBzip2.ToArray(),
        [],
        CompressionMethod.Bzip2,
        destino => new BZip2Stream(new FlujoProtegido(destino), global::SharpCompress.Compressors.CompressionMode.Compress, false));

    private static CoderDeSieteZip Deflate(DravonixCompressionLevel nivel) => new(
        SieteZipConstantes.CoderDeflate.ToArray(),
        [],
        CompressionMethod.Deflate,
        destino => new DeflateStream(new FlujoProtegido(destino), NivelDelBcl(nivel), leaveOpen: false));

    /// <summary>
    /// Rapido gives 256 KiB, Normal 1 MiB, Bueno 4 MiB and MuyBueno 16 MiB. Any other level gets 1
    /// &lt;&lt; 26 = 64 MiB.
    /// </summary>
    private static int DiccionarioLzma(DravonixCompressionLevel nivel) => nivel switch
    {
        DravonixCompressionLevel.Rapido => 1 << 18,
        DravonixCompressionLevel.Normal => 1 << 20,
        DravonixCompressionLevel.Bueno => 1 << 22,
        DravonixCompressionLevel.MuyBueno => 1 << 24,
        _ => 1 << 26,
    };

    /// <summary>
    /// Normal and Bueno both map to Optimal, so Deflate output is identical for them.
    /// </summary>
    private static CompressionLevel NivelDelBcl(DravonixCompressionLevel nivel) => nivel switch
    {
        DravonixCompressionLevel.Rapido => CompressionLevel.Fastest,
        DravonixCompressionLevel.Normal => CompressionLevel.Optimal,
        DravonixCompressionLevel.Bueno => CompressionLevel.Optimal,
        _ => CompressionLevel.SmallestSize,
    };

    /// <summary>
    /// The message lists every writable method, and Formato tags the error as 7z.
    /// </summary>
    private static UnsupportedFormatException NoSeEscribe(string metodo, string motivo)
        => new($"DravoRio no puede crear un 7z con {metodo}: {motivo}. "
            + $"Metodos disponibles: {string.Join(", ", MetodosDeEscritura)}.")
        { Formato = "7z" };

    /// <summary>Los metodos con los que <see cref="Elegir"/> escribe un 7z, en el orden en el que se cuentan.</summary>
    public static IReadOnlyList<CompressionMethod> MetodosDeEscritura { get; } =
    [
        CompressionMethod.Almacenar,
        CompressionMethod.Lzma,
        CompressionMethod.Bzip2,
        CompressionMethod.Deflate,
    ];
}
