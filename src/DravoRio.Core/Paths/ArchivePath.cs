namespace DravoRio.Core.Paths;

/// <summary>Reglas de las rutas dentro de un archivo.</summary>
public static class ArchivePath
{
    /// <summary>Las rutas distinguen mayúsculas solo en Linux, como <see cref="Util.GlobMatcher"/>.</summary>
    public static StringComparison ComparacionDeRutas { get; } =
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>Comparador con la misma regla que <see cref="ComparacionDeRutas"/>.</summary>
    public static StringComparer ComparadorDeRutas { get; } =
        OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Ruta tal como se guarda: con '/', sin unidad, sin '/' inicial ni final, sin '.' ni '..'.
    /// </summary>
    public static string NormalizarParaArchivo(string ruta)
    {
        ArgumentNullException.ThrowIfNull(ruta);
        var texto = ruta.Replace('\\', '/');
        // Drive letters ("C:") and UNC prefixes ("//server/share") never reach the archive.
        if (texto.Length >= 2 && char.IsAsciiLetter(texto[0]) && texto[1] == ':') texto = texto[2..];
        var partes = texto.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p != "." && p != "..");
        return string.Join('/', partes);
    }
}
