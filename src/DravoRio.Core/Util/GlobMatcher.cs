using System.Text;
using System.Text.RegularExpressions;
using DravoRio.Core.Paths;

namespace DravoRio.Core.Util;

/// <summary>
/// Traductor de máscaras glob al formato de rutas de DravoRio: <c>*</c> por
/// cualquier secuencia, <c>?</c> por un carácter. Las máscaras sin barras se
/// comparan contra el nombre base de la entrada; las que llevan barras,
/// contra la ruta completa.
/// </summary>
/// <remarks>
/// Fuera de Linux la comparación no distingue mayúsculas de minúsculas.
/// </remarks>
public sealed class GlobMatcher {
    private readonly Regex _expresion;
    private readonly bool _conRuta;

    /// <summary>Máscara tal como se recibió (para diagnósticos).</summary>
    public string Patron { get; }

    public GlobMatcher(string patron) {
        ArgumentNullException.ThrowIfNull(patron);
        Patron = patron;
        // The slash check runs on the raw mask, so a mask ending only in '/' still compares
        // against full paths after the slash is trimmed.
        _conRuta = patron.Contains('/', StringComparison.Ordinal)
            || patron.Contains('\\', StringComparison.Ordinal);
        // Normaliza separadores internos (Windows acepta '\' en filtros) y
        // descarta la barra final suelta ("carpeta/" == "carpeta").
        string normalizado = patron.Replace('\\', '/').TrimEnd('/');
        // Anchored at both ends so the mask must cover the whole target, not a substring.
        _expresion = new Regex("^" + Traducir(normalizado) + "$",
            RegexOptions.CultureInvariant
            | (OperatingSystem.IsLinux()
                ? RegexOptions.None
                : RegexOptions.IgnoreCase));
    }

    /// <summary>Comprueba la máscara contra una ruta interna del archivo.</summary>
    public bool Coincide(string rutaEnArchivo) {
        ArgumentNullException.ThrowIfNull(rutaEnArchivo);
        // A mask without a slash is tested against the base name only, so "*.log" matches
        // "a/b/x.log"; a path with no slash is its own base name.
        string objetivo = _conRuta
            ? rutaEnArchivo
            : rutaEnArchivo[(rutaEnArchivo.LastIndexOf('/') + 1)..];
        return _expresion.IsMatch(objetivo);
    }

    /// <summary><c>*</c> → <c>.*</c>; <c>?</c> → <c>.</c>; el resto, literal.</summary>
    private static string Traducir(string patron) {
        // Each '*' becomes two characters, so doubling the length sizes the buffer for the common
        // case.
        StringBuilder resultado = new(patron.Length * 2);
        foreach (char carácter in patron) {
            switch (carácter) {
                case '*':
                    resultado.Append(".*");
                    break;
                case '?':
                    resultado.Append('.');
                    break;
                default:
                    resultado.Append(Regex.Escape(carácter.ToString()));
                    break;
            }
        }
        return resultado.ToString();
    }

    /// <summary>Construye varios matchers; vacía la lista devuelve vacía.</summary>
    public static IReadOnlyList<GlobMatcher> Construir(
        IReadOnlyList<string> patrones) {
        ArgumentNullException.ThrowIfNull(patrones);
        if (patrones.Count == 0) {
            return Array.Empty<GlobMatcher>();
        }
        List<GlobMatcher> matchers = new(patrones.Count);
        foreach (string patrón in patrones) {
            // Blank masks are dropped, so a list holding only blanks yields an empty list and
            // therefore selects everything.
            if (!string.IsNullOrWhiteSpace(patrón)) {
                matchers.Add(new GlobMatcher(patrón));
            }
        }
        return matchers;
    }

    /// <summary>
    /// Decide si una entrada entra en el proceso con filtros opcionales
    /// <c>-i</c>/<c>-x</c>: las <c>-x</c> mandan y, sin <c>-i</c>, todo lo que
    /// no se excluye entra.
    /// </summary>
    public static bool Seleccionada(
        string rutaEnArchivo,
        IReadOnlyList<GlobMatcher> incluir,
        IReadOnlyList<GlobMatcher> excluir) {
        // Exclusions are checked first, so a path matched by both lists is always rejected.
        foreach (GlobMatcher matcher in excluir) {
            if (matcher.Coincide(rutaEnArchivo)
                || CoincideCarpetaPadre(matcher, rutaEnArchivo)) {
                return false;
            }
        }
        // With no include masks, every entry that was not excluded is selected.
        if (incluir.Count == 0) {
            return true;
        }
        foreach (GlobMatcher matcher in incluir) {
            if (matcher.Coincide(rutaEnArchivo)
                || CoincideCarpetaPadre(matcher, rutaEnArchivo)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Si alguna de las máscaras casa con la ruta; sin máscaras, ninguna casa (así unas máscaras en
    /// blanco nunca seleccionan todo).
    /// </summary>
    public static bool Seleccionada(string rutaEnArchivo, IReadOnlyList<GlobMatcher> mascaras) {
        ArgumentNullException.ThrowIfNull(mascaras);
        return mascaras.Any(m => m.Coincide(rutaEnArchivo));
    }

    /// <summary>
    /// La máscara también debe filtrar los ficheros que cuelgan de una
    /// carpeta que coincida ("logs" casa "logs/app.log").
    /// </summary>
    private static bool CoincideCarpetaPadre(
        GlobMatcher mascara, string rutaEnArchivo) {
        // Walks each ancestor folder from deepest to shallowest, so "logs" selects
        // "logs/2024/app.log" via "logs/2024" then "logs".
        int separador = rutaEnArchivo.LastIndexOf('/');
        // Stopping at separator 0 skips an empty folder name when the path starts with '/'.
        while (separador > 0) {
            string carpeta = rutaEnArchivo[..separador];
            if (mascara.Coincide(carpeta)) {
                return true;
            }
            separador = carpeta.LastIndexOf('/');
        }
        return false;
    }

    /// <summary>Comparador global de rutas internas (ver ArchivePath).</summary>
    public static StringComparer ComparadorDeRutas
        => ArchivePath.ComparadorDeRutas;
}
