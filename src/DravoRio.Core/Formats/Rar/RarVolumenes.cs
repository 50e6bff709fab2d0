using System.Text.RegularExpressions;

namespace DravoRio.Core.Formats.Rar;

/// <summary>
/// Nombres de los volúmenes de un RAR: el estilo nuevo ("x.part1.rar", "x.part2.rar"…) y el
/// antiguo ("x.rar", "x.r00", "x.r01"…).
/// </summary>
internal static partial class RarVolumenes
{
    [GeneratedRegex(@"^(?<base>.+)\.part(?<n>\d+)\.rar$", RegexOptions.IgnoreCase)]
    private static partial Regex EstiloNuevo();

    [GeneratedRegex(@"^(?<base>.+)\.[r-z](?<n>\d{2})$", RegexOptions.IgnoreCase)]
    private static partial Regex EstiloAntiguo();

    /// <summary>
    /// Primer volumen del conjunto al que pertenece la ruta: ".partN.rar" pasa a ".part1.rar"
    /// (con los mismos dígitos, o el que exista) y ".rNN" pasa a ".rar". Cualquier otra ruta se
    /// devuelve tal cual.
    /// </summary>
    public static string PrimerVolumen(string ruta)
    {
        ArgumentException.ThrowIfNullOrEmpty(ruta);
        var nuevo = EstiloNuevo().Match(ruta);
        if (nuevo.Success)
        {
            var raiz = nuevo.Groups["base"].Value;
            var mismoAncho = $"{raiz}.part{1.ToString().PadLeft(nuevo.Groups["n"].Length, '0')}.rar";
            // The same digit width is the usual naming; another width is taken only when it is
            // the one on disk.
            return File.Exists(mismoAncho)
                ? mismoAncho
                : new[] { ".part1.rar", ".part01.rar", ".part001.rar", ".part0001.rar" }
                    .Select(s => raiz + s).FirstOrDefault(File.Exists) ?? mismoAncho;
        }
        var antiguo = EstiloAntiguo().Match(ruta);
        return antiguo.Success ? antiguo.Groups["base"].Value + ".rar" : ruta;
    }

    /// <summary>
    /// Rutas de todos los volúmenes, en orden, desde el primero hasta el último que haya en disco;
    /// los que falten entre medias también se devuelven.
    /// </summary>
    public static IEnumerable<string> Conjunto(string primero)
    {
        ArgumentException.ThrowIfNullOrEmpty(primero);
        var nuevo = EstiloNuevo().Match(primero);
        Func<int, string> nombre;
        if (nuevo.Success)
        {
            var raiz = nuevo.Groups["base"].Value;
            var ancho = nuevo.Groups["n"].Length;
            nombre = i => $"{raiz}.part{(i + 1).ToString().PadLeft(ancho, '0')}.rar";
        }
        else
        {
            // Old style: the first volume is ".rar", then ".r00"–".r99", ".s00"… for the rest.
            var raiz = primero.EndsWith(".rar", StringComparison.OrdinalIgnoreCase) ? primero[..^4] : primero;
            nombre = i => i == 0 ? primero : $"{raiz}.{(char)('r' + (i - 1) / 100)}{(i - 1) % 100:D2}";
        }

        // The last volume on disk bounds the set; gaps before it stay in, so the caller sees them.
        var ultimo = 0;
        for (var i = 1; i < 900; i++)
        {
            if (File.Exists(nombre(i))) ultimo = i;
            else if (i > ultimo + 100) break;
        }
        return Enumerable.Range(0, ultimo + 1).Select(nombre).ToList();
    }
}
