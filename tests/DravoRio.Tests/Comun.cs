namespace DravoRio.Tests;

/// <summary>Carpeta temporal propia de cada prueba, borrada al terminar.</summary>
public sealed class CarpetaTemporal : IDisposable
{
    /// <summary>Ruta de la carpeta.</summary>
    public string Ruta { get; } = Directory.CreateTempSubdirectory("dravorio-prueba-").FullName;

    /// <summary>Ruta dentro de la carpeta.</summary>
    public string En(params string[] partes) => Path.Combine([Ruta, .. partes]);

    /// <summary>Escribe un fichero de texto, creando sus carpetas.</summary>
    public string Escribir(string relativa, string contenido)
    {
        var ruta = En(relativa);
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        File.WriteAllText(ruta, contenido);
        return ruta;
    }

    public void Dispose()
    {
        try { Directory.Delete(Ruta, recursive: true); } catch (IOException) { }
    }
}
