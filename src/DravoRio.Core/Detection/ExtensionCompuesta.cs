/*
 * Maps a file name to its container format by extension, double ones such as ".tar.gz" included,
 * through one static table that Reconocer searches longest extension first.
 */
using DravoRio.Core.Abstractions;

namespace DravoRio.Core.Detection;

/// <summary>Reconoce el contenedor por la extensión del nombre, también las dobles (".tar.gz").</summary>
public static class ExtensionCompuesta
{
    /// <summary>
    /// Each row gives the dotted extension, the outer format and whether a tar lies inside; row
    /// order does not matter, since Reconocer sorts it.
    /// </summary>
    private static readonly (string Extension, ArchiveFormat Contenedor, bool ContieneTar)[] Tabla =
    [
        (".zip", ArchiveFormat.Zip, false),
        (".7z", ArchiveFormat.SevenZip, false),
        (".tar", ArchiveFormat.Tar, true),
        (".tar.gz", ArchiveFormat.Gzip, true),
        (".tgz", ArchiveFormat.Gzip, true),
        (".tar.bz2", ArchiveFormat.Bzip2, true),
        (".tbz2", ArchiveFormat.Bzip2, true),
        (".tar.xz", ArchiveFormat.Xz, true),
        (".txz", ArchiveFormat.Xz, true),
        (".tar.zst", ArchiveFormat.Zstd, true),
        (".gz", ArchiveFormat.Gzip, false),
        (".bz2", ArchiveFormat.Bzip2, false),
        (".xz", ArchiveFormat.Xz, false),
        (".zst", ArchiveFormat.Zstd, false),
        (".rar", ArchiveFormat.Rar4, false),
        (".iso", ArchiveFormat.Iso, false),
        (".arj", ArchiveFormat.Arj, false),
    ];

    /// <summary>Todas las extensiones conocidas, con punto.</summary>
    public static IEnumerable<string> Extensiones => Tabla.Select(t => t.Extension);

    /// <summary>Tipo que corresponde al nombre; gana la extensión más larga.</summary>
    public static TipoPorNombre Reconocer(string rutaONombre)
    {
        ArgumentNullException.ThrowIfNull(rutaONombre);
        // Only the file name counts, lowercased, so "Copia.TGZ" matches ".tgz".
        var nombre = Path.GetFileName(rutaONombre).ToLowerInvariant();
        // Longest first makes "x.tar.gz" match ".tar.gz" before ".gz" can.
        foreach (var t in Tabla.OrderByDescending(t => t.Extension.Length))
        {
            // The name must be longer than the extension, so a bare ".zip" stays unknown; the
            // returned extension drops its dot, e.g. "tar.gz".
            if (nombre.Length > t.Extension.Length && nombre.EndsWith(t.Extension, StringComparison.Ordinal))
                return new TipoPorNombre(t.Extension[1..], t.Contenedor, t.ContieneTar);
        }
        return TipoPorNombre.Desconocido;
    }
}
