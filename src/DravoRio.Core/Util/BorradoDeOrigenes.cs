using DravoRio.Core.Abstractions;

namespace DravoRio.Core.Util;

/// <summary>
/// Borra de disco los elementos que ya se metieron en el archivo (el '-mdel' de 7zip y el
/// 'remove' de bsdtar). Hay que llamarlo solo cuando el archivo final ya esta cerrado y
/// verificado, porque los proveedores leen del mismo disco al escribir y borrar a
/// media escritura se comeria el original antes de terminar.
/// </summary>
public static class BorradoDeOrigenes
{
    /// <summary>
    /// Borra lo listado. Un fallo en uno no para el resto: el archivo ya esta a salvo, y
    /// dejar archivos de mas en disco es un mal menor que perderse la copia.
    /// </summary>
    /// <returns>Cuantos se borraron y el problema de cada fallo, para informar sin cortar.</returns>
    public static (int Borrados, IReadOnlyList<ArchiveIssue> Problemas) Borrar(IReadOnlyList<SourceItem> elementos)
    {
        ArgumentNullException.ThrowIfNull(elementos);

        var problemas = new List<ArchiveIssue>();
        var borrados = 0;

        // Primero los archivos, despues las carpetas (hija antes que su padre): asi una
        // carpeta que tuviera mas cosas todavia no se intenta borrar.
        foreach (var item in elementos.Where(e => !e.EsDirectorio))
        {
            try
            {
                // A file that is already gone is skipped without counting and without a warning.
                if (File.Exists(item.RutaFisica))
                {
                    File.Delete(item.RutaFisica);
                    borrados++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problemas.Add(new ArchiveIssue(
                    IssueSeverity.Advertencia,
                    item.RutaEnArchivo,
                    $"Se comprimio bien, pero no se pudo borrar el original: {ex.Message}"));
            }
        }

        // Sorting by descending path length puts every subfolder before its parent, because a
        // child's full path is always longer than the parent's. For example, "C:\a\b" (6
        // characters) is deleted before "C:\a" (4).
        foreach (var dir in elementos.Where(e => e.EsDirectorio).OrderByDescending(e => e.RutaFisica.Length))
        {
            try
            {
                // Only empty folders are removed, so a folder that still holds unlisted or
                // undeletable files stays on disk without an error.
                if (Directory.Exists(dir.RutaFisica) && !Directory.EnumerateFileSystemEntries(dir.RutaFisica).Any())
                {
                    Directory.Delete(dir.RutaFisica);
                    borrados++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problemas.Add(new ArchiveIssue(
                    IssueSeverity.Advertencia,
                    dir.RutaEnArchivo,
                    $"No se pudo borrar la carpeta: {ex.Message}"));
            }
        }

        return (borrados, problemas);
    }
}
