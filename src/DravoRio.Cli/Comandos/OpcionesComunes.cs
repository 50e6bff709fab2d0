/*
 * Declares the command-line options that several commands share, as single instances, and converts
 * their raw values into the core library's types. Agregar attaches chosen options to a command.
 * The static converters turn parsed text or numbers into an overwrite policy, a compression
 * method, a volume size in bytes or a byte count. ATamanoDeVolumen checks named presets first and
 * hands anything else to ATamano. Unknown overwrite text quietly falls back to asking, while an
 * unknown method or a malformed size throws DravoRioException.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;

namespace DravoRio.Cli.Comandos;

/// <summary>
/// Opciones compartidas por varios verbos, declaradas una sola vez.
/// </summary>
internal sealed class OpcionesComunes
{
    public Option<bool> Json { get; } = new("--json") { Description = "Devuelve el resultado en JSON en lugar de texto." };

    public Option<bool> Silencioso { get; } = new("--quiet", "-q") { Description = "No muestra progreso ni mensajes informativos." };

    /// <summary>
    /// Because multiple arguments per token are disabled, each -x carries one mask, so several
    /// masks need the flag repeated rather than listed after one -x.
    /// </summary>
    public Option<string[]> Excluir { get; } = new("-x", "--excluir")
    {
        Description = "Mascara de exclusion. Se puede repetir (por ejemplo, -x*.tmp).",
        Arity = ArgumentArity.ZeroOrMore,
        AllowMultipleArgumentsPerToken = false,
    };

    /// <summary>
    /// The default of 3 is what AlNivel maps to Normal when the user gives no level.
    /// </summary>
    public Option<int> Nivel { get; } = new("-m", "--nivel")
    {
        Description = "Nivel de compresion: 0 almacenar, 1 rapido, 3 normal, 5 maximo.",
        DefaultValueFactory = _ => 3,
    };

    public Option<string?> Contrasena { get; } = new("-p", "--contrasena")
    {
        Description = "Contrasena (AES-256 en ZIP). Escribe -p a secas para que se pregunte sin eco.",
        Arity = ArgumentArity.ZeroOrOne,
        // Absent stays null; a bare -p gives "", which LectorDeContrasena takes as "ask".
        CustomParser = r => r.Tokens.Count == 0 ? "" : r.Tokens[0].Value,
    };

    /// <summary>
    /// Kept as raw text because it may be a preset name or a number with a suffix, and
    /// ATamanoDeVolumen resolves both to bytes.
    /// </summary>
    public Option<string?> Volumen { get; } = new("-v", "--volumen")
    {
        Description = "Parte el archivo en volumenes del tamano indicado (-v100m, -v4g). Presets: cd (700 MB), dvd (4,37 GB), fat32 (4 GB menos 1 byte), disquete (1,44 MB).",
    };

    public Option<double> RatioMaximo { get; } = new("--ratio-maximo")
    {
        Description = "Rechaza una entrada que se expanda mas de N veces (proteccion contra bombas). 0 lo desactiva.",
        DefaultValueFactory = _ => 0,
    };

    public Option<string?> BytesMaximos { get; } = new("--limite")
    {
        Description = "Limite total de datos extraidos, por ejemplo 500m o 4g. Protege contra bombas.",
    };

    public Option<bool> Solido { get; } = new("-s", "--solido")
    {
        Description = "Archivo solido: todo en un bloque. Comprime mas, pero extraer uno solo es mas lento (7z).",
    };

    /// <summary>
    /// Nullable, so leaving the option out yields null, which is distinct from any explicit thread
    /// count.
    /// </summary>
    public Option<int?> Hilos { get; } = new("-mt", "--hilos")
    {
        Description = "Hilos de compresion (-mt 4). Solo tiene efecto si hay varios bloques (7z).",
    };

    public Option<string?> Metodo { get; } = new("-mm", "--metodo")
    {
        Description = "Metodo de compresion: store, deflate, lzma, bzip2. Depende del formato.",
    };

    /// <summary>
    /// Since the default is already true, passing -r changes nothing by itself, and turning
    /// recursion off is left to the separate --sin-recursion flag.
    /// </summary>
    public Option<bool> Recursivo { get; } = new("-r", "--recursivo")
    {
        Description = "Recorre las subcarpetas (activado de forma predeterminada).",
        DefaultValueFactory = _ => true,
    };

    public Option<bool> SinRecursion { get; } = new("--sin-recursion")
    {
        Description = "No recorre las subcarpetas.",
    };

    /// <summary>
    /// The default text "preguntar" reaches ALaPolitica as an unmatched value and therefore
    /// resolves to Preguntar.
    /// </summary>
    public Option<string?> Sobrescritura { get; } = new("--sobrescritura")
    {
        Description = "Que hacer si el destino existe: preguntar, sobrescribir, omitir, renombrar, si-mas-antiguo.",
        DefaultValueFactory = _ => "preguntar",
    };

    public Option<bool> SiATodo { get; } = new("-y", "--si")
    {
        Description = "Responde que si a todas las preguntas (equivale a sobrescribir).",
    };

    public Option<bool> SinRutas { get; } = new("-ep", "--sin-rutas")
    {
        Description = "Guarda solo el nombre de los archivos, sin carpetas.",
    };

    /// <summary>
    /// Options are added in the order given, and nothing here checks whether an option is already
    /// on the command.
    /// </summary>
    public static void Agregar(Command comando, params Option[] opciones)
    {
        foreach (var o in opciones)
        {
            comando.Options.Add(o);
        }
    }

    public static OverwritePolicy ALaPolitica(string? texto, bool siATodo)
    {
        // The -y flag wins over any text, so "--sobrescritura omitir -y" still resolves to
        // Sobrescribir.
        if (siATodo)
        {
            return OverwritePolicy.Sobrescribir;
        }

        // Matching ignores case but does not trim, so null, a typo, or "skip " with a trailing
        // space all fall back to Preguntar instead of failing.
        return texto?.ToLowerInvariant() switch
        {
            "sobrescribir" or "overwrite" or "+" => OverwritePolicy.Sobrescribir,
            "omitir" or "skip" or "-" => OverwritePolicy.Omitir,
            "renombrar" or "rename" or "r" => OverwritePolicy.Renombrar,
            "si-mas-antiguo" or "older" => OverwritePolicy.SobrescribirSiMasAntiguo,
            _ => OverwritePolicy.Preguntar,
        };
    }

    /// <summary>
    /// Null, empty or whitespace-only text returns null, meaning no method was requested, while any
    /// unrecognised name throws.
    /// </summary>
    public static CompressionMethod? AlMetodo(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }

        // Trimming before lowercasing lets " LZMA " resolve to Lzma.
        return texto.Trim().ToLowerInvariant() switch
        {
            "store" or "copy" or "almacenar" => CompressionMethod.Almacenar,
            "deflate" => CompressionMethod.Deflate,
            "deflate64" => CompressionMethod.Deflate64,
            "lzma" => CompressionMethod.Lzma,
            "lzma2" => CompressionMethod.Lzma2,
            "bzip2" or "bz2" => CompressionMethod.Bzip2,
            "ppmd" => CompressionMethod.Ppmd,
            "zstd" or "zstandard" => CompressionMethod.Zstd,
            "xz" => CompressionMethod.Xz,
            _ => throw new DravoRioException($"Metodo de compresion desconocido: '{texto}'. Validos: store, deflate, lzma, lzma2, bzip2, ppmd, zstd, xz."),
        };
    }

    /// <summary>
    /// After trimming and lowercasing, whitespace-only text becomes "" and yields null, and
    /// anything that is not a preset, such as "100m", goes to ATamano and becomes 104,857,600.
    /// </summary>
    public static long? ATamanoDeVolumen(string? texto) => texto?.Trim().ToLowerInvariant() switch
    {
        null or "" => null,
        // CD-R de 700 MB.
        "cd" => 700L * 1024 * 1024,
        // DVD-R de 4,7 GB (4,37 GiB reales).
        "dvd" => 4_707_319_808L,
        // DVD de doble capa.
        "dvd9" => 8_543_666_176L,
        // El limite de una particion FAT32: 4 GiB menos 1 byte.
        "fat32" => uint.MaxValue,
        // 1,44 MB.
        "disquete" or "floppy" => 1_457_664L,
        _ => ATamano(texto),
    };

    public static long ATamano(string? texto)
    {
        // Null or blank text gives 0 here rather than null.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return 0;
        }

        var normalizado = texto.Trim().ToLowerInvariant();
        long multiplicador = 1;
        // Only the final character is inspected, and every suffix is a power of 1024, so a plain
        // number keeps a multiplier of 1 and is read as bytes.
        if (normalizado.EndsWith('k'))
        {
            multiplicador = 1024;
        }
        else if (normalizado.EndsWith('m'))
        {
            multiplicador = 1024 * 1024;
        }
        else if (normalizado.EndsWith('g'))
        {
            multiplicador = 1024L * 1024 * 1024;
        }
        else if (normalizado.EndsWith('t'))
        {
            multiplicador = 1024L * 1024 * 1024 * 1024;
        }

        // The suffix is dropped before parsing, so "4g" parses "4" and returns 4 × 1,073,741,824 =
        // 4,294,967,296.
        var digitos = multiplicador == 1 ? normalizado : normalizado[..^1];
        // A lone "m" leaves an empty string and fails to parse, "1.5g" fails as a non-integer, and
        // "-5" parses but is then rejected as negative, so all three throw.
        if (!long.TryParse(digitos, System.Globalization.CultureInfo.InvariantCulture, out var bruto) || bruto < 0)
        {
            throw new DravoRioException($"'{texto}' no es un tamano valido. Usa un numero con sufijo opcional k, m, g o t.");
        }

        return bruto * multiplicador;
    }

    /// <summary>
    /// Out-of-range values are clamped instead of rejected: anything at or below 0 stores, and
    /// anything at or above 5 is Maximo.
    /// </summary>
    public static DravonixCompressionLevel AlNivel(int valor) => valor switch
    {
        <= 0 => DravonixCompressionLevel.Almacenar,
        1 => DravonixCompressionLevel.Rapido,
        2 => DravonixCompressionLevel.Normal,
        3 => DravonixCompressionLevel.Normal,
        4 => DravonixCompressionLevel.MuyBueno,
        _ => DravonixCompressionLevel.Maximo,
    };
}
