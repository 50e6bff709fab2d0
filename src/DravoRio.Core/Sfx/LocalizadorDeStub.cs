using System.Runtime.InteropServices;

namespace DravoRio.Core.Sfx;

/// <summary>
/// Encuentra el extractor publicado para cada plataforma, el ejecutable al que se le anexa el
/// archivo para hacer un autoextraible.
/// </summary>
public static class LocalizadorDeStub
{
    /// <summary>Nombre del extractor publicado, sin la extension de la plataforma.</summary>
    public const string NombreDelExtractor = "dravorio-sfx";

    /// <summary>La plataforma de esta maquina, como identificador de .NET (p. ej. linux-x64).</summary>
    public static string PlataformaActual { get; } =
        (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux")
        + "-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>Plataformas para las que se puede publicar el extractor.</summary>
    public static IEnumerable<string> PlataformasConocidas { get; } =
        ["win-x64", "win-arm64", "linux-x64", "linux-arm64", "osx-x64", "osx-arm64"];

    /// <summary>Ruta del extractor publicado para la plataforma, o <c>null</c> si no hay ninguno.</summary>
    /// <remarks>
    /// Busca en "sfx/&lt;rid&gt;" junto al programa en marcha (una copia instalada) y despues en
    /// "artifacts/sfx/&lt;rid&gt;" de cada carpeta por encima, que es donde build/publicar-sfx.ps1
    /// publica dentro de una copia del repositorio.
    /// </remarks>
    public static string? Buscar(string? plataforma)
    {
        if (string.IsNullOrWhiteSpace(plataforma)) return null;
        var nombre = NombreDelExtractor + ExtensionDelEjecutable(plataforma);
        var candidata = Path.Combine(AppContext.BaseDirectory, "sfx", plataforma, nombre);
        if (File.Exists(candidata)) return candidata;
        for (var carpeta = new DirectoryInfo(AppContext.BaseDirectory); carpeta is not null; carpeta = carpeta.Parent)
        {
            candidata = Path.Combine(carpeta.FullName, "artifacts", "sfx", plataforma, nombre);
            if (File.Exists(candidata)) return candidata;
        }
        return null;
    }

    /// <summary>".exe" para las plataformas Windows; cadena vacia para las demas.</summary>
    public static string ExtensionDelEjecutable(string? plataforma) => EsDeWindows(plataforma) ? ".exe" : "";

    /// <summary>Si la plataforma es Windows (win-*).</summary>
    public static bool EsDeWindows(string? plataforma) =>
        plataforma?.StartsWith("win", StringComparison.OrdinalIgnoreCase) == true;
}
