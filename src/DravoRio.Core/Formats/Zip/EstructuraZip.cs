using System.Buffers.Binary;
using System.Text;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Formats.SevenZip;
using DravoRio.Core.IO;
using DravoRio.Core.Util;

namespace DravoRio.Core.Formats.Zip;

/// <summary>Una entrada tal como la describe el directorio central (o, al reparar, su cabecera local).</summary>
internal sealed record EntradaCentral
{
    public required byte[] NombreEnBytes { get; init; }
    public ushort VersionHecha { get; init; }
    public ushort VersionNecesaria { get; init; }
    public ushort Banderas { get; init; }
    public ushort Metodo { get; init; }
    public ushort HoraDos { get; init; }
    public ushort FechaDos { get; init; }
    public uint Crc { get; init; }
    public long Comprimido { get; init; }
    public long Descomprimido { get; init; }
    public byte[] Extra { get; init; } = [];
    public byte[] Comentario { get; init; } = [];
    public ushort AtributosInternos { get; init; }
    public uint AtributosExternos { get; init; }
    public long Desplazamiento { get; init; }

    /// <summary>El nombre tal como lo ven las mascaras y el resto del Core.</summary>
    public string Nombre => Encoding.UTF8.GetString(NombreEnBytes);

    /// <summary>Fecha de modificacion de la cabecera (hora local de MS-DOS).</summary>
    public DateTimeOffset? Fecha => EstructuraZip.DeFechaDos(FechaDos, HoraDos);
}

/// <summary>El directorio central de un ZIP y su comentario.</summary>
internal sealed record DirectorioCentral(IReadOnlyList<EntradaCentral> Entradas, string? Comentario);

/// <summary>
/// Lectura del directorio central y de las cabeceras locales de un ZIP, lo que hace falta para
/// copiar entradas sin descomprimirlas y para leer o cambiar el comentario del archivo.
/// </summary>
internal static class EstructuraZip
{
    public const uint FirmaLocal = 0x04034B50;
    public const uint FirmaCentral = 0x02014B50;
    public const uint FirmaFin = 0x06054B50;
    public const uint FirmaDescriptor = 0x08074B50;
    public const uint FirmaFinZip64 = 0x06064B50;
    public const uint FirmaLocalizadorZip64 = 0x07064B50;
    public const ushort BanderaUtf8 = 0x0800;
    public const ushort BanderaDescriptor = 0x0008;

    /// <summary>Lee el directorio central; un archivo sin final de directorio es un ZIP danado.</summary>
    public static DirectorioCentral Leer(Stream flujo, string rutaArchivo)
    {
        var cola = (int)Math.Min(flujo.Length, 22 + 0xFFFF);
        var final = new byte[cola];
        flujo.Position = flujo.Length - cola;
        flujo.ReadExactly(final);

        // Searched backwards: the end record may be followed by a comment that could itself hold
        // the signature, so only a position whose comment fits in the tail counts.
        var i = cola - 22;
        while (i >= 0 && (U32(final, i) != FirmaFin || i + 22 + U16(final, i + 20) > cola)) i--;
        if (i < 0)
        {
            throw new ArchiveCorruptException(
                $"'{Path.GetFileName(rutaArchivo)}' no tiene directorio central: esta cortado o danado. "
                + "Prueba a reconstruirlo con 'dravorio r'.");
        }

        long total = U16(final, i + 10);
        long tamano = U32(final, i + 12);
        long inicio = U32(final, i + 16);
        var comentario = U16(final, i + 20) == 0 ? null : Encoding.UTF8.GetString(final, i + 22, U16(final, i + 20));
        var inicioDelFinal = flujo.Length - cola + i;
        if ((total == 0xFFFF || tamano == 0xFFFFFFFF || inicio == 0xFFFFFFFF) && i >= 20 && U32(final, i - 20) == FirmaLocalizadorZip64)
        {
            var zip64 = new byte[56];
            var posicion = (long)BinaryPrimitives.ReadUInt64LittleEndian(final.AsSpan(i - 12));
            flujo.Position = posicion;
            flujo.ReadExactly(zip64);
            if (U32(zip64, 0) == FirmaFinZip64)
            {
                total = (long)BinaryPrimitives.ReadUInt64LittleEndian(zip64.AsSpan(32));
                tamano = (long)BinaryPrimitives.ReadUInt64LittleEndian(zip64.AsSpan(40));
                inicio = (long)BinaryPrimitives.ReadUInt64LittleEndian(zip64.AsSpan(48));
                inicioDelFinal = posicion;
            }
        }

        if (inicio < 0 || tamano < 0 || inicio + tamano > inicioDelFinal)
        {
            throw new ArchiveCorruptException($"El directorio central de '{Path.GetFileName(rutaArchivo)}' apunta fuera del archivo.");
        }

        var directorio = new byte[tamano];
        flujo.Position = inicio;
        flujo.ReadExactly(directorio);
        var entradas = new List<EntradaCentral>();
        var p = 0;
        for (long n = 0; n < total; n++)
        {
            if (p + 46 > directorio.Length || U32(directorio, p) != FirmaCentral)
            {
                throw new ArchiveCorruptException($"El directorio central de '{Path.GetFileName(rutaArchivo)}' esta danado.");
            }
            int largoNombre = U16(directorio, p + 28), largoExtra = U16(directorio, p + 30), largoComentario = U16(directorio, p + 32);
            var extra = directorio.AsSpan(p + 46 + largoNombre, largoExtra).ToArray();
            long comprimido = U32(directorio, p + 20), descomprimido = U32(directorio, p + 24), desplazamiento = U32(directorio, p + 42);
            // The zip64 field lists only the values whose 32-bit slot is saturated, in this order.
            var z = BuscarExtra(extra, 0x0001);
            if (z >= 0)
            {
                var q = z + 4;
                if (descomprimido == 0xFFFFFFFF) { descomprimido = (long)BinaryPrimitives.ReadUInt64LittleEndian(extra.AsSpan(q)); q += 8; }
                if (comprimido == 0xFFFFFFFF) { comprimido = (long)BinaryPrimitives.ReadUInt64LittleEndian(extra.AsSpan(q)); q += 8; }
                if (desplazamiento == 0xFFFFFFFF) desplazamiento = (long)BinaryPrimitives.ReadUInt64LittleEndian(extra.AsSpan(q));
            }
            entradas.Add(new EntradaCentral
            {
                NombreEnBytes = directorio.AsSpan(p + 46, largoNombre).ToArray(),
                VersionHecha = U16(directorio, p + 4),
                VersionNecesaria = U16(directorio, p + 6),
                Banderas = U16(directorio, p + 8),
                Metodo = U16(directorio, p + 10),
                HoraDos = U16(directorio, p + 12),
                FechaDos = U16(directorio, p + 14),
                Crc = U32(directorio, p + 16),
                Comprimido = comprimido,
                Descomprimido = descomprimido,
                Extra = Quitar(extra, 0x0001),
                Comentario = directorio.AsSpan(p + 46 + largoNombre + largoExtra, largoComentario).ToArray(),
                AtributosInternos = U16(directorio, p + 36),
                AtributosExternos = U32(directorio, p + 38),
                Desplazamiento = desplazamiento,
            });
            p += 46 + largoNombre + largoExtra + largoComentario;
        }

        return new DirectorioCentral(entradas, comentario);
    }

    /// <summary>Posicion de un campo extra por su identificador, o -1.</summary>
    public static int BuscarExtra(byte[] extra, ushort id)
    {
        for (var i = 0; i + 4 <= extra.Length; i += 4 + U16(extra, i + 2))
        {
            if (U16(extra, i) == id) return i;
        }
        return -1;
    }

    /// <summary>El bloque extra sin los campos de esos identificadores.</summary>
    public static byte[] Quitar(byte[] extra, params ushort[] ids)
    {
        var resultado = new List<byte>(extra.Length);
        for (var i = 0; i + 4 <= extra.Length; i += 4 + U16(extra, i + 2))
        {
            var largo = Math.Min(4 + U16(extra, i + 2), extra.Length - i);
            if (Array.IndexOf(ids, U16(extra, i)) < 0) resultado.AddRange(extra.AsSpan(i, largo).ToArray());
        }
        return [.. resultado];
    }

    public static ushort U16(byte[] b, int i) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(i));
    public static uint U32(byte[] b, int i) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(i));

    public static DateTimeOffset? DeFechaDos(ushort fecha, ushort hora)
    {
        if (fecha == 0) return null;
        try
        {
            return new DateTimeOffset(new DateTime(1980 + (fecha >> 9), (fecha >> 5) & 15, fecha & 31,
                hora >> 11, (hora >> 5) & 63, (hora & 31) * 2, DateTimeKind.Local));
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    public static (ushort Fecha, ushort Hora) AFechaDos(DateTimeOffset momento)
    {
        var local = momento.LocalDateTime;
        if (local.Year < 1980) local = new DateTime(1980, 1, 1);
        return ((ushort)(((local.Year - 1980) << 9) | (local.Month << 5) | local.Day),
            (ushort)((local.Hour << 11) | (local.Minute << 5) | (local.Second / 2)));
    }
}

/// <summary>
/// Escritor de ZIP propio: cabeceras locales, datos (almacenados, deflate, bzip2 o lzma, y
/// opcionalmente cifrados con el AES de ZIP), directorio central y comentario. Escribe sobre
/// un flujo con posicionamiento, porque vuelve a cada cabecera local a poner el CRC y los tamanos.
/// </summary>
internal sealed class EscritorZip(Stream salida)
{
    private const int MetodoAes = 99;
    private readonly List<EntradaCentral> _centrales = [];

    /// <summary>Cuantas entradas lleva escritas.</summary>
    public int Entradas => _centrales.Count;

    /// <summary>Escribe una carpeta.</summary>
    public void EscribirCarpeta(SourceItem carpeta, string nombre)
    {
        var (fecha, hora) = EstructuraZip.AFechaDos(carpeta.Modificacion);
        var (hecha, externos) = Atributos(carpeta);
        var entrada = new EntradaCentral
        {
            NombreEnBytes = Encoding.UTF8.GetBytes(nombre.TrimEnd('/') + '/'),
            VersionHecha = hecha, VersionNecesaria = 20, Banderas = EstructuraZip.BanderaUtf8,
            FechaDos = fecha, HoraDos = hora, AtributosExternos = externos, Desplazamiento = salida.Position,
        };
        EscribirLocal(entrada, []);
        _centrales.Add(entrada);
    }

    /// <summary>A partir de aqui una entrada se escribe con tamanos de 64 bits (zip64).</summary>
    private const long LimiteZip64 = 0xFFFF0000L;

    /// <summary>Comprime (y cifra, con contrasena) un fichero del disco; devuelve los bytes leidos.</summary>
    public async Task<long> EscribirArchivoAsync(SourceItem archivo, string nombre, CompressionMethod metodo,
        DravonixCompressionLevel nivel, string? contrasena, CancellationToken ct)
    {
        // An empty file carries no data to compress or encrypt.
        var coder = SieteZipCoders.Elegir(archivo.Tamano == 0 ? CompressionMethod.Almacenar : metodo, nivel);
        var metodoZip = coder.Metodo switch
        {
            CompressionMethod.Deflate => (ushort)8,
            CompressionMethod.Bzip2 => (ushort)12,
            CompressionMethod.Lzma => (ushort)14,
            _ => (ushort)0,
        };
        var cifrar = !string.IsNullOrEmpty(contrasena) && archivo.Tamano > 0;
        var zip64 = archivo.Tamano > LimiteZip64;
        // AE-2 extra field: vendor version 2, vendor "AE", strength, real method.
        byte[] extra = cifrar ? [0x01, 0x99, 7, 0, 2, 0, (byte)'A', (byte)'E', (byte)FuerzaAes.Aes256, (byte)metodoZip, 0] : [];
        var (fecha, hora) = EstructuraZip.AFechaDos(archivo.Modificacion);
        var (hecha, externos) = Atributos(archivo);
        var entrada = new EntradaCentral
        {
            NombreEnBytes = Encoding.UTF8.GetBytes(nombre),
            VersionHecha = hecha,
            VersionNecesaria = cifrar ? (ushort)51 : metodoZip switch { 8 => (ushort)(zip64 ? 45 : 20), 12 => (ushort)46, 14 => (ushort)63, _ => (ushort)(zip64 ? 45 : 10) },
            Banderas = (ushort)(EstructuraZip.BanderaUtf8 | (cifrar ? 1 : 0)),
            Metodo = cifrar ? (ushort)MetodoAes : metodoZip,
            FechaDos = fecha, HoraDos = hora, Extra = extra, AtributosExternos = externos,
            Desplazamiento = salida.Position,
        };
        EscribirLocal(entrada, extra, zip64);
        var inicioDatos = salida.Position;

        var cifrador = cifrar ? new CifradoAesZip(salida, contrasena!, FuerzaAes.Aes256) : null;
        var destino = cifrador ?? salida;
        if (metodoZip == 14)
        {
            // LZMA in ZIP: SDK version 9.20, properties size, then the five coder properties.
            destino.Write([9, 20, (byte)coder.Propiedades.Length, 0]);
            destino.Write(coder.Propiedades);
        }

        Crc32 crc = default;
        crc.Reiniciar();
        long leidos = 0;
        var buffer = new byte[81920];
        await using (var fuente = new FileStream(archivo.RutaFisica, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, true))
        await using (var compresor = coder.Envolver(destino))
        {
            int n;
            while ((n = await fuente.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                crc.Agregar(buffer.AsSpan(0, n));
                leidos += n;
                await compresor.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            }
        }
        if (cifrador is not null)
        {
            cifrador.Terminar();
            await cifrador.DisposeAsync().ConfigureAwait(false);
        }

        // AE-2 leaves the CRC at zero: the authentication code takes its place.
        entrada = entrada with { Crc = cifrar ? 0 : crc.Valor, Comprimido = salida.Position - inicioDatos, Descomprimido = leidos };
        var fin = salida.Position;
        salida.Position = entrada.Desplazamiento + 14;
        EscribirTamanos(entrada, zip64);
        if (zip64)
        {
            salida.Position = entrada.Desplazamiento + 30 + entrada.NombreEnBytes.Length + 4;
            salida.Write(BitConverter.GetBytes(entrada.Descomprimido));
            salida.Write(BitConverter.GetBytes(entrada.Comprimido));
        }
        salida.Position = fin;
        _centrales.Add(entrada);
        return leidos;
    }

    /// <summary>
    /// Copia una entrada de otro ZIP tal cual, sin descomprimirla ni descifrarla; con
    /// <paramref name="nombreNuevo"/> la guarda con otro nombre.
    /// </summary>
    public async Task CopiarAsync(Stream origen, EntradaCentral entrada, string? nombreNuevo, CancellationToken ct)
    {
        var local = new byte[30];
        origen.Position = entrada.Desplazamiento;
        origen.ReadExactly(local);
        if (EstructuraZip.U32(local, 0) != EstructuraZip.FirmaLocal)
        {
            throw new ArchiveCorruptException($"La cabecera local de '{entrada.Nombre}' esta danada.");
        }
        var extraLocal = new byte[EstructuraZip.U16(local, 28)];
        origen.Position += EstructuraZip.U16(local, 26);
        origen.ReadExactly(extraLocal);

        // A renamed entry drops the Unicode path field, which would otherwise bring the old name
        // back; the zip64 field goes because the copy is written with 32-bit sizes.
        var quitar = nombreNuevo is null ? new ushort[] { 0x0001 } : [0x0001, 0x7075];
        var copia = entrada with
        {
            NombreEnBytes = nombreNuevo is null ? entrada.NombreEnBytes : Encoding.UTF8.GetBytes(nombreNuevo),
            Banderas = nombreNuevo is null ? entrada.Banderas : (ushort)(entrada.Banderas | EstructuraZip.BanderaUtf8),
            Extra = EstructuraZip.Quitar(entrada.Extra, quitar),
            Desplazamiento = salida.Position,
        };
        var zip64 = copia.Comprimido > LimiteZip64 || copia.Descomprimido > LimiteZip64;
        EscribirLocal(copia, EstructuraZip.Quitar(extraLocal, quitar), zip64);
        await CopiarBytesAsync(origen, salida, entrada.Comprimido, ct).ConfigureAwait(false);
        if ((copia.Banderas & EstructuraZip.BanderaDescriptor) != 0)
        {
            salida.Write(BitConverter.GetBytes(EstructuraZip.FirmaDescriptor));
            salida.Write(BitConverter.GetBytes(copia.Crc));
            salida.Write(zip64 ? BitConverter.GetBytes(copia.Comprimido) : BitConverter.GetBytes((uint)copia.Comprimido));
            salida.Write(zip64 ? BitConverter.GetBytes(copia.Descomprimido) : BitConverter.GetBytes((uint)copia.Descomprimido));
        }
        _centrales.Add(copia);
    }

    /// <summary>Escribe el directorio central y el final, con el comentario del archivo.</summary>
    public void Terminar(string? comentario)
    {
        var inicio = salida.Position;
        foreach (var e in _centrales)
        {
            // Values that do not fit in 32 bits go in a zip64 field, in this order, and their slot
            // holds 0xFFFFFFFF.
            var largos = new List<byte>();
            foreach (var valor in new[] { e.Descomprimido, e.Comprimido, e.Desplazamiento })
            {
                if (valor >= 0xFFFFFFFF) largos.AddRange(BitConverter.GetBytes(valor));
            }
            var extra = largos.Count == 0 ? e.Extra : [1, 0, (byte)largos.Count, 0, .. largos, .. e.Extra];
            using var b = new BinaryWriter(salida, Encoding.UTF8, leaveOpen: true);
            b.Write(EstructuraZip.FirmaCentral);
            b.Write(e.VersionHecha);
            b.Write(e.VersionNecesaria);
            b.Write(e.Banderas);
            b.Write(e.Metodo);
            b.Write(e.HoraDos);
            b.Write(e.FechaDos);
            b.Write(e.Crc);
            b.Write((uint)Math.Min(e.Comprimido, 0xFFFFFFFF));
            b.Write((uint)Math.Min(e.Descomprimido, 0xFFFFFFFF));
            b.Write((ushort)e.NombreEnBytes.Length);
            b.Write((ushort)extra.Length);
            b.Write((ushort)e.Comentario.Length);
            b.Write((ushort)0);
            b.Write(e.AtributosInternos);
            b.Write(e.AtributosExternos);
            b.Write((uint)Math.Min(e.Desplazamiento, 0xFFFFFFFF));
            b.Write(e.NombreEnBytes);
            b.Write(extra);
            b.Write(e.Comentario);
        }
        var texto = string.IsNullOrEmpty(comentario) ? [] : Encoding.UTF8.GetBytes(comentario);
        if (texto.Length > 0xFFFF) texto = texto[..0xFFFF];
        using var fin = new BinaryWriter(salida, Encoding.UTF8, leaveOpen: true);
        var tamano = salida.Position - inicio;
        if (_centrales.Count >= 0xFFFF || tamano >= 0xFFFFFFFF || inicio >= 0xFFFFFFFF)
        {
            // Zip64 end record and its locator, ahead of the classic end record.
            var posicion = salida.Position;
            fin.Write(EstructuraZip.FirmaFinZip64);
            fin.Write(44L);
            fin.Write((ushort)45);
            fin.Write((ushort)45);
            fin.Write(0L);
            fin.Write((long)_centrales.Count);
            fin.Write((long)_centrales.Count);
            fin.Write(tamano);
            fin.Write(inicio);
            fin.Write(EstructuraZip.FirmaLocalizadorZip64);
            fin.Write(0u);
            fin.Write(posicion);
            fin.Write(1u);
        }
        fin.Write(EstructuraZip.FirmaFin);
        fin.Write(0u);
        fin.Write((ushort)Math.Min(_centrales.Count, 0xFFFF));
        fin.Write((ushort)Math.Min(_centrales.Count, 0xFFFF));
        fin.Write((uint)Math.Min(tamano, 0xFFFFFFFF));
        fin.Write((uint)Math.Min(inicio, 0xFFFFFFFF));
        fin.Write((ushort)texto.Length);
        fin.Write(texto);
    }

    private void EscribirLocal(EntradaCentral e, byte[] extra, bool zip64 = false)
    {
        // The local zip64 field always carries both sizes; they are filled in once known.
        if (zip64) extra = [1, 0, 16, 0, .. BitConverter.GetBytes(e.Descomprimido), .. BitConverter.GetBytes(e.Comprimido), .. extra];
        using var b = new BinaryWriter(salida, Encoding.UTF8, leaveOpen: true);
        b.Write(EstructuraZip.FirmaLocal);
        b.Write(e.VersionNecesaria);
        b.Write(e.Banderas);
        b.Write(e.Metodo);
        b.Write(e.HoraDos);
        b.Write(e.FechaDos);
        b.Flush();
        EscribirTamanos(e, zip64);
        b.Write((ushort)e.NombreEnBytes.Length);
        b.Write((ushort)extra.Length);
        b.Write(e.NombreEnBytes);
        b.Write(extra);
    }

    private void EscribirTamanos(EntradaCentral e, bool zip64)
    {
        Span<byte> b = stackalloc byte[12];
        BinaryPrimitives.WriteUInt32LittleEndian(b, e.Crc);
        BinaryPrimitives.WriteUInt32LittleEndian(b[4..], zip64 ? 0xFFFFFFFF : (uint)e.Comprimido);
        BinaryPrimitives.WriteUInt32LittleEndian(b[8..], zip64 ? 0xFFFFFFFF : (uint)e.Descomprimido);
        salida.Write(b);
    }

    /// <summary>
    /// "Hecho por" y atributos externos: en Unix el modo va en la mitad alta, como es costumbre en
    /// ZIP; en Windows, los atributos de DOS en la baja.
    /// </summary>
    private static (ushort Hecha, uint Externos) Atributos(SourceItem item)
    {
        var dos = (uint)item.Atributos & 0x37;
        if (OperatingSystem.IsWindows()) return (63, dos);
        var modo = (uint)File.GetUnixFileMode(item.RutaFisica) | (item.EsDirectorio ? 0x4000u : 0x8000u);
        return ((3 << 8) | 63, (modo << 16) | (item.EsDirectorio ? 0x10u : 0) | (dos & 0x01));
    }

    public static async Task CopiarBytesAsync(Stream origen, Stream destino, long cuantos, CancellationToken ct)
    {
        var buffer = new byte[81920];
        while (cuantos > 0)
        {
            var n = await origen.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, cuantos)), ct).ConfigureAwait(false);
            if (n == 0) throw new ArchiveCorruptException("El archivo termina antes de los datos de una entrada.");
            await destino.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            cuantos -= n;
        }
    }
}
