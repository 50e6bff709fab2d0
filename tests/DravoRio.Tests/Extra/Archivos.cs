using DravoRio.Core;
using DravoRio.Core.Options;

namespace DravoRio.Tests.Extra;

/// <summary>Archivos de prueba creados con los proveedores de DravoRio.</summary>
internal static class Archivos
{
    /// <summary>Crea <paramref name="nombre"/> con docs/a.txt, docs/b.md y bin/c.dat.</summary>
    public static async Task<string> CrearAsync(CarpetaTemporal carpeta, string nombre)
    {
        carpeta.Escribir("origen/docs/a.txt", "primera linea\nAqui hay una Aguja\nfinal\n");
        carpeta.Escribir("origen/docs/b.md", "nada que ver\n");
        carpeta.Escribir("origen/bin/c.dat", "\u0001\0\u0002aguja");
        var ruta = carpeta.En(nombre);
        var gestor = new ArchiveManager();
        await gestor.AbrirParaEscribir(ruta).AgregarAsync(ruta, [carpeta.En("origen", "docs"), carpeta.En("origen", "bin")],
            new ArchiveOptions { CarpetaBase = carpeta.En("origen") });
        return ruta;
    }

    /// <summary>Rutas de los ficheros del archivo, ordenadas.</summary>
    public static async Task<List<string>> FicherosAsync(string ruta)
    {
        var (proveedor, _) = new ArchiveManager().AbrirParaLeer(ruta);
        var lista = new List<string>();
        await foreach (var e in proveedor.ListarAsync(ruta, ArchiveOptions.Predeterminadas))
        {
            if (!e.EsDirectorio) lista.Add(e.Ruta);
        }
        lista.Sort(StringComparer.Ordinal);
        return lista;
    }
}
