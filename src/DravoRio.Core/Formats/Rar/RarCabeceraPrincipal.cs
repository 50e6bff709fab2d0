using DravoRio.Core.Abstractions;

namespace DravoRio.Core.Formats.Rar;

/// <summary>Lo que dice la cabecera principal de un RAR.</summary>
/// <param name="Reconocida">el fichero empieza por una firma RAR y su cabecera se pudo leer.</param>
/// <param name="Version"><see cref="ArchiveFormat.Rar4"/> o <see cref="ArchiveFormat.Rar5"/>.</param>
/// <param name="Solido">archivo sólido.</param>
/// <param name="EncabezadosCifrados">las cabeceras (y con ellas los nombres) van cifradas.</param>
/// <param name="Multivolumen">forma parte de un conjunto de volúmenes.</param>
/// <param name="ConRegistroDeRecuperacion">lleva registro de recuperación.</param>
internal sealed record DatosDeCabeceraRar(bool Reconocida, ArchiveFormat Version, bool Solido,
    bool EncabezadosCifrados, bool Multivolumen, bool ConRegistroDeRecuperacion)
{
    /// <summary>El fichero no es un RAR (o no se pudo leer).</summary>
    public static DatosDeCabeceraRar NoReconocida { get; } = new(false, ArchiveFormat.Desconocido, false, false, false, false);
}

/// <summary>
/// Lee las banderas de la cabecera principal del primer volumen, sin descifrar ni descomprimir
/// nada; con cabeceras cifradas devuelve lo que se sabe sin lanzar.
/// </summary>
internal static class RarCabeceraPrincipal
{
    private static ReadOnlySpan<byte> FirmaRar5 => "Rar!\x1A\x07\x01\x00"u8;
    private static ReadOnlySpan<byte> FirmaRar4 => "Rar!\x1A\x07\x00"u8;

    /// <summary>Lee la cabecera principal; <c>Reconocida</c> es falso si no es un RAR.</summary>
    public static DatosDeCabeceraRar Leer(string primerVolumen)
    {
        ArgumentException.ThrowIfNullOrEmpty(primerVolumen);
        var bytes = new byte[256];
        int leidos;
        try
        {
            using var flujo = new FileStream(primerVolumen, FileMode.Open, FileAccess.Read, FileShare.Read);
            leidos = flujo.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return DatosDeCabeceraRar.NoReconocida;
        }

        var c = bytes.AsSpan(0, leidos);
        if (c.StartsWith(FirmaRar5)) return LeerRar5(c[FirmaRar5.Length..]);
        if (c.StartsWith(FirmaRar4)) return LeerRar4(c[FirmaRar4.Length..]);
        return DatosDeCabeceraRar.NoReconocida;
    }

    // RAR 1.5–4.x: HEAD_CRC (2), HEAD_TYPE (1, 0x73 = MAIN_HEAD), HEAD_FLAGS (2, little endian).
    private static DatosDeCabeceraRar LeerRar4(ReadOnlySpan<byte> c)
    {
        if (c.Length < 5 || c[2] != 0x73) return DatosDeCabeceraRar.NoReconocida;
        var banderas = c[3] | (c[4] << 8);
        return new(true, ArchiveFormat.Rar4,
            Solido: (banderas & 0x08) != 0,
            EncabezadosCifrados: (banderas & 0x80) != 0,
            Multivolumen: (banderas & 0x01) != 0,
            ConRegistroDeRecuperacion: (banderas & 0x40) != 0);
    }

    // RAR 5: each header is CRC32 (4), size (vint), type (vint), header flags (vint), then the
    // extra area size and data size (vints) when header flags 0x01 and 0x02 say so. The main
    // header (type 1) then carries the archive flags (vint); an encryption header (type 4) in its
    // place means every header after it is encrypted.
    private static DatosDeCabeceraRar LeerRar5(ReadOnlySpan<byte> c)
    {
        var pos = 4;
        if (!Vint(c, ref pos, out _) || !Vint(c, ref pos, out var tipo)) return DatosDeCabeceraRar.NoReconocida;
        if (tipo == 4) return new(true, ArchiveFormat.Rar5, false, EncabezadosCifrados: true, false, false);
        if (tipo != 1 || !Vint(c, ref pos, out var banderasDeCabecera)) return DatosDeCabeceraRar.NoReconocida;
        if ((banderasDeCabecera & 0x01) != 0 && !Vint(c, ref pos, out _)) return DatosDeCabeceraRar.NoReconocida;
        if ((banderasDeCabecera & 0x02) != 0 && !Vint(c, ref pos, out _)) return DatosDeCabeceraRar.NoReconocida;
        if (!Vint(c, ref pos, out var banderas)) return DatosDeCabeceraRar.NoReconocida;
        return new(true, ArchiveFormat.Rar5,
            Solido: (banderas & 0x04) != 0,
            EncabezadosCifrados: false,
            Multivolumen: (banderas & 0x01) != 0,
            ConRegistroDeRecuperacion: (banderas & 0x08) != 0);
    }

    // Variable-length integer: 7 bits per byte, low bits first, high bit set while more follow.
    private static bool Vint(ReadOnlySpan<byte> c, ref int pos, out ulong valor)
    {
        valor = 0;
        for (var desplazamiento = 0; pos < c.Length && desplazamiento < 64; desplazamiento += 7)
        {
            var b = c[pos++];
            valor |= (ulong)(b & 0x7F) << desplazamiento;
            if ((b & 0x80) == 0) return true;
        }
        return false;
    }
}
