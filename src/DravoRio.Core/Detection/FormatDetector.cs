using DravoRio.Core.Abstractions;
using DravoRio.Core.IO;

namespace DravoRio.Core.Detection;

/// <summary>Formato reconocido por la firma de los primeros bytes.</summary>
/// <param name="Formato">formato, o <see cref="ArchiveFormat.Desconocido"/>.</param>
/// <param name="Descripcion">nombre para mostrar ("ZIP", "RAR 5"…).</param>
public sealed record FormatDetectionResult(ArchiveFormat Formato, string Descripcion)
{
    /// <summary>Se reconoció algún formato.</summary>
    public bool Reconocido => Formato != ArchiveFormat.Desconocido;
}

/// <summary>Reconoce el formato de un archivo por su firma, nunca por la extensión.</summary>
public static class FormatDetector
{
    private const int PosicionIso = 0x8001;

    /// <summary>Lee la cabecera del archivo (o de su primer volumen) y la juzga.</summary>
    public static FormatDetectionResult Detectar(string rutaArchivo)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        using var flujo = Volumenes.AbrirLectura(rutaArchivo);
        var cabecera = new byte[PosicionIso + 5];
        var leidos = 0;
        int n;
        while (leidos < cabecera.Length && (n = flujo.Read(cabecera, leidos, cabecera.Length - leidos)) > 0)
            leidos += n;

        var resultado = DetectarEnCabecera(cabecera.AsSpan(0, Math.Min(leidos, 512)));
        // ISO 9660 keeps its signature past the first 32 KiB, so it is checked only when nothing
        // earlier matched.
        if (!resultado.Reconocido && leidos >= cabecera.Length
            && cabecera.AsSpan(PosicionIso, 5).SequenceEqual("CD001"u8))
            return new(ArchiveFormat.Iso, "ISO 9660");
        return resultado;
    }

    /// <summary>Juzga los primeros bytes (hasta 512) de un archivo.</summary>
    public static FormatDetectionResult DetectarEnCabecera(ReadOnlySpan<byte> c)
    {
        if (c.StartsWith("PK\x03\x04"u8) || c.StartsWith("PK\x05\x06"u8) || c.StartsWith("PK\x07\x08"u8))
            return new(ArchiveFormat.Zip, "ZIP");
        if (c.StartsWith((ReadOnlySpan<byte>)[0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C])) return new(ArchiveFormat.SevenZip, "7z");
        if (c.StartsWith("Rar!\x1A\x07\x01\x00"u8)) return new(ArchiveFormat.Rar5, "RAR 5");
        if (c.StartsWith("Rar!\x1A\x07\x00"u8)) return new(ArchiveFormat.Rar4, "RAR 4");
        if (EsCabeceraTar(c)) return new(ArchiveFormat.Tar, "tar");
        if (c.StartsWith((ReadOnlySpan<byte>)[0x1F, 0x8B])) return new(ArchiveFormat.Gzip, "gzip");
        if (c.StartsWith("BZh"u8)) return new(ArchiveFormat.Bzip2, "bzip2");
        if (c.StartsWith((ReadOnlySpan<byte>)[0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00])) return new(ArchiveFormat.Xz, "xz");
        if (c.StartsWith((ReadOnlySpan<byte>)[0x28, 0xB5, 0x2F, 0xFD])) return new(ArchiveFormat.Zstd, "zstd");
        if (c.StartsWith((ReadOnlySpan<byte>)[0x04, 0x22, 0x4D, 0x18])) return new(ArchiveFormat.Lz4, "LZ4");
        if (c.StartsWith((ReadOnlySpan<byte>)[0x1F, 0x9D])) return new(ArchiveFormat.CompressZ, "compress (.Z)");
        if (c.StartsWith("MSCF"u8)) return new(ArchiveFormat.Cab, "CAB");
        if (c.StartsWith((ReadOnlySpan<byte>)[0x60, 0xEA])) return new(ArchiveFormat.Arj, "ARJ");
        if (c.Length >= 7 && c[2] == '-' && c[3] == 'l' && c[4] == 'h' && c[6] == '-')
            return new(ArchiveFormat.Lzh, "LZH");
        if (c.StartsWith((ReadOnlySpan<byte>)[0xD0, 0xCF, 0x11, 0xE0])) return new(ArchiveFormat.CompoundFile, "documento compuesto");
        return new(ArchiveFormat.Desconocido, "desconocido");
    }

    // A tar header is "ustar" at 257, or an old v7 header whose checksum adds up.
    private static bool EsCabeceraTar(ReadOnlySpan<byte> c)
    {
        if (c.Length < 512) return false;
        if (c.Slice(257, 5).SequenceEqual("ustar"u8)) return true;
        if (c[0] == 0) return false;
        var campo = c.Slice(148, 8);
        long guardada = 0;
        var hayDigitos = false;
        foreach (var b in campo)
        {
            if (b is >= (byte)'0' and <= (byte)'7') { guardada = guardada * 8 + (b - '0'); hayDigitos = true; }
            else if (hayDigitos || (b != ' ' && b != 0)) break;
        }
        if (!hayDigitos) return false;
        long suma = 0;
        for (var i = 0; i < 512; i++) suma += i is >= 148 and < 156 ? ' ' : c[i];
        return suma == guardada;
    }
}
