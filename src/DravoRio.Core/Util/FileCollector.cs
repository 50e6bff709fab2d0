using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Options;
using DravoRio.Core.Paths;

namespace DravoRio.Core.Util;

/// <summary>
/// Recorre las rutas que se le piden comprimir y arma la lista plana de elementos,
/// que cada formato traduce despues a lo suyo.
/// </summary>
public static class FileCollector
{
    public static IReadOnlyList<SourceItem> Recolectar(
        IReadOnlyList<string> rutasOrigen,
        ArchiveOptions opciones,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rutasOrigen);
        ArgumentNullException.ThrowIfNull(opciones);

        // Los filtros de inclusion y exclusion se arman una sola vez aca y cada carpeta
        // los reutiliza.
        var incluir = GlobMatcher.Construir(opciones.Incluir);
        var excluir = GlobMatcher.Construir(opciones.Excluir);

        var resultado = new List<SourceItem>();
        // The set holds archive paths, not disk paths, so two different disk files that map to the
        // same archive name keep only the first one. Folders are stored with a trailing '/' so a
        // folder never collides with a file of the same name.
        var yaVistos = new HashSet<string>(ArchivePath.ComparadorDeRutas);

        foreach (var origen in Expandir(rutasOrigen))
        {
            ct.ThrowIfCancellationRequested();
            RecolectarUna(origen, opciones, incluir, excluir, resultado, yaVistos, ct);
        }

        return resultado;
    }

    /// <summary>
    /// El '@lista.txt' de 7zip/bsdtar: un archivo de texto con un nombre por linea que se
    /// expande en sus lineas antes de recolectar. Asi una lista de cientos de archivos no
    /// hay que escribirla de a uno a mano. Las lineas en blanco y las que empiezan
    /// por '#' se ignoran.
    /// </summary>
    public static IReadOnlyList<string> Expandir(IReadOnlyList<string> rutas)
    {
        ArgumentNullException.ThrowIfNull(rutas);

        // Returns the same list instance when no argument starts with '@'.
        if (!rutas.Any(r => r.StartsWith('@')))
        {
            return rutas;
        }

        var final = new List<string>(rutas.Count);
        foreach (var r in rutas)
        {
            // A lone "@" is passed through as a literal path instead of being read as a list file.
            if (!r.StartsWith('@') || r.Length == 1)
            {
                final.Add(r);
                continue;
            }

            // The listed lines are not expanded again, so a line starting with '@' inside a list
            // is kept as a literal path.
            var lista = r[1..];
            if (!File.Exists(lista))
            {
                throw new DravoRioException($"No existe el archivo de lista '{lista}'.");
            }

            // Lines are trimmed before the checks, so an indented '#' line is still a comment, and
            // names lose any leading or trailing spaces.
            foreach (var linea in File.ReadLines(lista))
            {
                var trimmed = linea.Trim();
                if (trimmed.Length > 0 && !trimmed.StartsWith('#'))
                {
                    final.Add(trimmed);
                }
            }
        }

        return final;
    }

    private static void RecolectarUna(
        string rutaOrigen,
        ArchiveOptions opciones,
        IReadOnlyList<GlobMatcher> incluir,
        IReadOnlyList<GlobMatcher> excluir,
        List<SourceItem> resultado,
        HashSet<string> yaVistos,
        CancellationToken ct)
    {
        // Una ruta con comodines puede llegar literal (sin que nadie la haya expandido
        // antes), asi que se expande aca contra su carpeta.
        if (rutaOrigen.Contains('*', StringComparison.Ordinal) || rutaOrigen.Contains('?', StringComparison.Ordinal))
        {
            // Only the last segment may hold wildcards; the directory part is taken literally, and
            // when it is empty the current directory is searched.
            var dir = Path.GetDirectoryName(rutaOrigen);
            var carpeta = (dir is { Length: > 0 }) ? Path.GetFullPath(dir) : Directory.GetCurrentDirectory();
            var patron = Path.GetFileName(rutaOrigen);
            if (!Directory.Exists(carpeta))
            {
                throw new DravoRioException($"No existe la carpeta '{carpeta}'.");
            }

            // Each match recurses through RecolectarUna, so matched folders get the same file or
            // directory handling as an explicit argument.
            foreach (var entrada in Directory.EnumerateFileSystemEntries(carpeta, patron))
            {
                RecolectarUna(entrada, opciones, incluir, excluir, resultado, yaVistos, ct);
            }

            return;
        }

        var rutaFisica = Path.GetFullPath(rutaOrigen);

        // Que base se usa para calcular las rutas dentro del archivo: la CarpetaBase de las
        // opciones si la hay; si no, la carpeta que lo contiene.
        if (File.Exists(rutaFisica))
        {
            var baseDelArchivo = opciones.CarpetaBase ?? Path.GetDirectoryName(rutaFisica) ?? string.Empty;
            AgregarArchivo(rutaFisica, baseDelArchivo, opciones, incluir, excluir, resultado, yaVistos);
            return;
        }

        if (Directory.Exists(rutaFisica))
        {
            var dir = rutaFisica.TrimEnd(Path.DirectorySeparatorChar);
            // The trailing separator is trimmed first so the parent is taken of the folder itself.
            // For example, "C:\data\" gives base "C:\", so entries start with "data/".
            var baseDelArchivo = opciones.CarpetaBase ?? Path.GetDirectoryName(dir) ?? rutaFisica;
            AgregarDirectorio(rutaFisica, baseDelArchivo, opciones, incluir, excluir, resultado, yaVistos, ct);
            return;
        }

        throw new DravoRioException($"No existe el archivo ni la carpeta '{rutaOrigen}'.");
    }

    private static void AgregarDirectorio(
        string carpeta,
        string baseCarpeta,
        ArchiveOptions opciones,
        IReadOnlyList<GlobMatcher> incluir,
        IReadOnlyList<GlobMatcher> excluir,
        List<SourceItem> resultado,
        HashSet<string> yaVistos,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var di = new DirectoryInfo(carpeta);

        if (!opciones.IncluirOcultos && EsOcultoOSistema(di.Attributes))
        {
            return;
        }

        var rutaDir = CalcularRutaEnArchivo(carpeta, baseCarpeta, opciones, esDirectorio: true);

        // An empty path, as in SinRutas mode, adds no folder entry but still walks its contents.
        if (rutaDir.Length > 0)
        {
            // A la carpeta solo se le aplican las exclusiones: un filtro de inclusion como
            // '*.txt' no la nombra, pero sus archivos si deben entrar. Si esta excluida,
            // se salta con todo lo que tiene.
            if (!GlobMatcher.Seleccionada(rutaDir, System.Array.Empty<GlobMatcher>(), excluir))
            {
                return;
            }

            // The '/' suffix keeps the folder key apart from a file with the same archive path.
            if (yaVistos.Add(rutaDir + '/'))
            {
                resultado.Add(new SourceItem
                {
                    RutaFisica = carpeta,
                    RutaEnArchivo = rutaDir,
                    EsDirectorio = true,
                    Modificacion = new DateTimeOffset(di.LastWriteTime),
                    Creacion = new DateTimeOffset(di.CreationTime),
                    Acceso = new DateTimeOffset(di.LastAccessTime),
                    Atributos = di.Attributes,
                    EsEnlaceSimbolico = di.LinkTarget is not null,
                });
            }
        }

        // Files are handled before subfolders, so in the result a folder's own files come before
        // anything inside its subfolders.
        foreach (var archivo in di.EnumerateFiles())
        {
            ct.ThrowIfCancellationRequested();
            AgregarArchivo(archivo.FullName, baseCarpeta, opciones, incluir, excluir, resultado, yaVistos);
        }

        if (!opciones.Recursivo)
        {
            return;
        }

        foreach (var subCarpeta in di.EnumerateDirectories())
        {
            ct.ThrowIfCancellationRequested();

            // Un enlace simbolico a una carpeta puede apuntar afuera o crear un bucle.
            // Por defecto no se sigue.
            if (subCarpeta.LinkTarget is not null && !opciones.SeguirEnlaces)
            {
                continue;
            }

            AgregarDirectorio(subCarpeta.FullName, baseCarpeta, opciones, incluir, excluir, resultado, yaVistos, ct);
        }
    }

    private static void AgregarArchivo(
        string archivo,
        string baseCarpeta,
        ArchiveOptions opciones,
        IReadOnlyList<GlobMatcher> incluir,
        IReadOnlyList<GlobMatcher> excluir,
        List<SourceItem> resultado,
        HashSet<string> yaVistos)
    {
        var fi = new FileInfo(archivo);

        // Por defecto no se incluyen los archivos ocultos ni de sistema.
        if (!opciones.IncluirOcultos && EsOcultoOSistema(fi.Attributes))
        {
            return;
        }

        var rutaEnArchivo = CalcularRutaEnArchivo(archivo, baseCarpeta, opciones, esDirectorio: false);

        // An empty name here means the relative path resolved to nothing, and an entry without a
        // name cannot be written.
        if (rutaEnArchivo.Length == 0)
        {
            // No queda nada con que nombrarlo dentro del archivo.
            return;
        }

        // Antes de mirar si ya entro: un archivo repetido que falla el filtro no impide que
        // la version buena entre por la otra ruta.
        if (!GlobMatcher.Seleccionada(rutaEnArchivo, incluir, excluir))
        {
            return;
        }

        if (!yaVistos.Add(rutaEnArchivo))
        {
            // El mismo archivo llego dos veces (por argumentos solapados, p. ej. una
            // carpeta y un archivo suyo). Se salta en silencio y se queda la primera
            // aparicion.
            return;
        }

        resultado.Add(new SourceItem
        {
            RutaFisica = archivo,
            RutaEnArchivo = rutaEnArchivo,
            EsDirectorio = false,
            Tamano = fi.Length,
            Modificacion = new DateTimeOffset(fi.LastWriteTime),
            Creacion = new DateTimeOffset(fi.CreationTime),
            Acceso = new DateTimeOffset(fi.LastAccessTime),
            Atributos = fi.Attributes,
            EsEnlaceSimbolico = fi.LinkTarget is not null,
        });
    }

    private static string CalcularRutaEnArchivo(
        string rutaFisica,
        string baseCarpeta,
        ArchiveOptions opciones,
        bool esDirectorio)
    {
        switch (opciones.ModoDeRutas)
        {
            case PathMode.SinRutas:
                // Folders get no name in this mode, which keeps them out of the list; files are
                // flattened to their bare name, so same-named files in different folders collide
                // and only the first is kept.
                return esDirectorio ? string.Empty : Path.GetFileName(rutaFisica);

            case PathMode.Absolutas:
                return ArchivePath.NormalizarParaArchivo(rutaFisica);

            default:
                var relativa = string.IsNullOrEmpty(baseCarpeta)
                    ? Path.GetFileName(rutaFisica)
                    : Path.GetRelativePath(baseCarpeta, rutaFisica);

                // Si el archivo quedo por fuera de la base (por argumentos sueltos),
                // usar solo su nombre antes que exponer rutas con '..'.
                if (relativa.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relativa))
                {
                    relativa = Path.GetFileName(rutaFisica);
                }

                return ArchivePath.NormalizarParaArchivo(relativa);
        }
    }

    /// <summary>
    /// Either attribute alone is enough to exclude the entry.
    /// </summary>
    private static bool EsOcultoOSistema(FileAttributes atributos)
        => (atributos & (FileAttributes.Hidden | FileAttributes.System)) != 0;
}

/// <summary>
/// Una ruta del disco que se va a meter en el archivo.
///
/// Es la unidad comun entre el recolector y los providers de escritura: el recolector la
/// arma una sola vez (recorrer carpetas + filtrar + resolver rutas) y cada formato la
/// traduce a lo suyo.
/// </summary>
public sealed record SourceItem
{
    /// <summary>Ruta en el disco.</summary>
    public required string RutaFisica { get; init; }

    /// <summary>Ruta con la que queda adentro del archivo, ya normalizada (barras '/').</summary>
    public required string RutaEnArchivo { get; init; }

    /// <summary>
    /// True si es una carpeta que entra a la lista (con o sin archivos adentro: una carpeta
    /// vacia tambien se guarda).
    /// </summary>
    public bool EsDirectorio { get; init; }

    /// <summary>Tamano del archivo en bytes. 0 para los directorios.</summary>
    public long Tamano { get; init; }

    /// <summary>Fecha de ultima escritura: es la fecha que se le pone a la entrada.</summary>
    public DateTimeOffset Modificacion { get; init; }

    /// <summary>Fecha de creacion.</summary>
    public DateTimeOffset? Creacion { get; init; }

    /// <summary>Fecha de ultimo acceso.</summary>
    public DateTimeOffset? Acceso { get; init; }

    public FileAttributes Atributos { get; init; }

    public bool EsEnlaceSimbolico { get; init; }
}
