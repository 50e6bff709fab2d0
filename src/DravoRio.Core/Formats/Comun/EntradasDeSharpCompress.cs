using System.Security.Cryptography;
using SharpCompress.Common;

namespace DravoRio.Core.Formats.Comun;

using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;

/// <summary>
/// Traduccion del modelo de SharpCompress al modelo comun.
///
/// SharpCompress trata igual a rar, 7z, zip, tar y las corrientes sueltas; por eso todos los
/// lectores de esta familia comparten esto y solo le pasan a cada uno su nombre de formato.
/// </summary>
internal static class EntradasDeSharpCompress
{
    private const int BanderaDeModoUnix = 0x8000;
    private const int MascaraDeTipoUnix = 0xF000;
    private const int TipoEnlaceSimbolico = 0xA000;

    public static ArchiveEntry AEntrada(IEntry entrada)
    {
        ArgumentNullException.ThrowIfNull(entrada);

        // Backslashes become slashes and the trailing slash is dropped, so a folder key "dir\"
        // becomes "dir"; a null key gives an empty path.
        var ruta = (entrada.Key ?? "").Replace('\\', '/').TrimEnd('/');

        // Attrib es un int32 con el estilo Unix guardado en la capa superior y, si el archivo
        // viene de Windows, los atributos de Windows en los bits bajos.
        int? modoUnix = null;
        FileAttributes? atributosWindows = null;
        var enlaceSimbolico = false;

        if (LeerAtributos(entrada) is { } attrib)
        {
            // The Unix mode is only trusted when this flag marks the upper half as present.
            if ((attrib & BanderaDeModoUnix) != 0)
            {
                // Example: attrib 0x81A48000 gives unix 0x81A4, a regular file with mode 644.
                var unix = (attrib >> 16) & 0xFFFF;
                if (unix != 0)
                {
                    modoUnix = unix;
                    // The top four bits of the mode carry the file type; only the symbolic-link
                    // type is flagged.
                    enlaceSimbolico = (unix & MascaraDeTipoUnix) == TipoEnlaceSimbolico;
                }
            }

            // The low 15 bits are kept apart from the flag bit so it never leaks into Windows
            // attributes.
            var win = attrib & 0x7FFF;
            var atributos = (FileAttributes)(win & 0x37); // solo los significativos
            if (atributos != 0)
            {
                atributosWindows = atributos;
            }
            // A reparse point is tested on the unmasked low bits, so it counts as a link even
            // though the 0x37 mask drops it from the stored attributes.
            if ((win & (int)FileAttributes.ReparsePoint) != 0)
            {
                enlaceSimbolico = true;
            }
        }

        var crc = LeerCrc(entrada);
        var metodo = LeerTipoDeCompresion(entrada);

        return new ArchiveEntry
        {
            Ruta = ruta,
            EsDirectorio = entrada.IsDirectory,
            Tamano = entrada.Size,
            TamanoComprimido = entrada.CompressedSize > 0 ? entrada.CompressedSize : entrada.Size,
            // SharpCompress devuelve un tamano comprimido siempre presente pero a veces es
            // directamente el tamano (cpio, algunos rar), por eso hay una marca.
            TamanoComprimidoConocido = entrada.IsDirectory || entrada.CompressedSize > 0,
            Crc32 = (uint)crc,
            TieneCrc = !entrada.IsDirectory && crc != 0,
            Metodo = Metodo(metodo),
            MetodoTexto = NombreDeMetodo(metodo),
            Cifrado = LeerCifrado(entrada),
            FechaModificacion = AFecha(entrada.LastModifiedTime),
            FechaCreacion = AFecha(entrada.CreatedTime),
            FechaAcceso = AFecha(entrada.LastAccessedTime),
            ModoUnix = modoUnix,
            AtributosWindows = atributosWindows,
            EsEnlaceSimbolico = enlaceSimbolico && !entrada.IsDirectory,
        };
    }

    /// <summary>
    /// Cuenta entradas y bytes para el progreso abriendo el archivo aparte; si el archivo no se deja
    /// leer, el resumen queda desconocido.
    /// </summary>
    public static ResumenPrevio Resumir<TArchivo>(Func<TArchivo> abrir, Func<TArchivo, IEnumerable<IEntry>> entradas)
        where TArchivo : IDisposable
    {
        try
        {
            using var archivo = abrir();
            int total = 0;
            long bytes = 0;
            foreach (var entrada in entradas(archivo))
            {
                total++;
                if (!entrada.IsDirectory) bytes += entrada.Size;
            }
            return new ResumenPrevio(total, bytes);
        }
        catch (Exception ex) when (ex is DravoRioException or IOException or InvalidDataException)
        {
            return ResumenPrevio.Desconocido;
        }
    }

    /// <summary>
    /// Entrada interna: <c>Crc</c> es el registrado en la cabecera. Si no se puede leer cae en 0,
    /// que se lee como "no consta", sin tragarse los avisos de verdad.
    /// </summary>
    private static long LeerCrc(IEntry entrada)
    {
        if (entrada.IsDirectory)
        {
            return 0;
        }

        try
        {
            // Only these three exception types are swallowed; anything else still propagates from
            // the header read.
            return entrada.Crc;
        }
        catch (Exception ex) when (ex is ArgumentNullException or InvalidOperationException or NotSupportedException)
        {
            return 0;
        }
    }

    // SharpCompress's ARJ entries throw NotImplementedException from Attrib instead of giving null.
    private static int? LeerAtributos(IEntry entrada)
    {
        try { return entrada.Attrib; } catch (NotImplementedException) { return null; }
    }

    private static CompressionType LeerTipoDeCompresion(IEntry entrada)
    {
        if (entrada.IsDirectory)
        {
            return CompressionType.None;
        }

        try
        {
            return entrada.CompressionType;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // Esta propiedad detecta el metodo mediante una corriente auxiliar; si el archivo es
            // defectuoso puede fallar aqui, a mitad de recorrido, antes de empezar la extraccion.
            // La entrada se deja como desconocida en vez de tirar todo el listado. Cancelacion y
            // memoria se dejan pasar: fingir un metodo desconocido con cualquiera de las dos seria
            // grabar basura, y parar no es lo mismo que un metodo que no sabemos leer.
            return CompressionType.Unknown;
        }
    }

    private static bool LeerCifrado(IEntry entrada)
    {
        // El cifrado de SharpCompress lo fija el acceso a los datos, no la lectura de la
        // cabecera, asi que una entrada no se puede saber cifrada sin intentar leerla. Un
        // directorio o una entrada vacia no conserva nada que cifrar.
        if (entrada.IsDirectory || entrada.Size == 0)
        {
            return false;
        }

        try
        {
            return entrada.IsEncrypted;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // Si el motor no puede decir si va cifrada es porque no ha entendido la cabecera; la
            // causa real saldra al leer los datos.
            return false;
        }
    }

    private static DateTimeOffset? AFecha(DateTime? fecha)
    {
        // MinValue is how an unset date arrives, so it is treated as absent.
        if (fecha is null || fecha.Value == DateTime.MinValue)
        {
            return null;
        }

        // Unspecified kinds are taken as local time by ToUniversalTime before being pinned to UTC.
        return new DateTimeOffset(fecha.Value.ToUniversalTime(), TimeSpan.Zero);
    }

    /// <summary>
    /// Metodo interno del formato de origen. <see cref="CompressionMethod.Almacenar"/> es solo
    /// <c>Store</c>: que la entrada se haya partido en varios volumenes no lo cambia, y pintar
    /// varias de un conjunto multivolumen como almacenadas, con la ratio "1,00x", cuenta justo
    /// lo contrario de lo que cuesta de verdad.
    /// </summary>
    public static CompressionMethod Metodo(CompressionType tipo)
    {
        // LZip maps to LZMA and GZip to Deflate since they share the same underlying coder.
        return tipo switch
        {
            CompressionType.None => CompressionMethod.Almacenar,
            // El nivel de compresion no suele estar en la cabecera del zip (va en dos bits
            // sueltos de la descripcion), asi que se reporta como Deflate a secas.
            CompressionType.Deflate => CompressionMethod.Deflate,
            CompressionType.Deflate64 => CompressionMethod.Deflate64,
            // gzip: DEFLATE con cabecera de gzip; es lo mismo que conoce cualquiera como deflate.
            CompressionType.GZip => CompressionMethod.Deflate,
            CompressionType.BZip2 => CompressionMethod.Bzip2,
            CompressionType.LZMA => CompressionMethod.Lzma,
            CompressionType.PPMd => CompressionMethod.Ppmd,
            CompressionType.ZStandard => CompressionMethod.Zstd,
            CompressionType.Xz => CompressionMethod.Xz,
            CompressionType.LZip => CompressionMethod.Lzma,
            _ => CompressionMethod.Desconocido,
        };
    }

    /// <summary>El nombre tecnico del metodo, como se pinta en la columna "metodo" del listado.</summary>
    public static string NombreDeMetodo(CompressionType tipo)
    {
        // Se nombran asi y no como el enum: la verbosidad -v aqui es inteligible para quien
        // mira un archivo, no un dump del programa.
        return tipo switch
        {
            CompressionType.None => "Store",
            CompressionType.Deflate => "Deflate",
            CompressionType.Deflate64 => "Deflate64",
            CompressionType.GZip => "gzip",
            CompressionType.BZip2 => "BZip2",
            CompressionType.LZMA => "LZMA",
            CompressionType.PPMd => "PPMd",
            CompressionType.ZStandard => "Zstandard",
            CompressionType.Xz => "xz",
            CompressionType.LZip => "lzip",
            CompressionType.Rar => "RAR",
            CompressionType.BCJ => "LZMA+BCJ",
            CompressionType.BCJ2 => "LZMA+BCJ2",
            CompressionType.Lzw => "LZW",
            CompressionType.Shrink => "Shrink",
            CompressionType.Explode => "Implode",
            CompressionType.ArjLZ77 => "ARJ LZ77",
            CompressionType.AceLZ77 => "ACE LZ77",
            CompressionType.Unknown => "Desconocido",
            _ => tipo.ToString(),
        };
    }
}
