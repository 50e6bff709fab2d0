using DravoRio.Core.Search;

namespace DravoRio.Tests.Extra;

public class BuscadorTests
{
    private static async Task<List<Coincidencia>> BuscarAsync(string archivo, OpcionesDeBusqueda opciones)
    {
        var lista = new List<Coincidencia>();
        await foreach (var c in Buscador.BuscarAsync([archivo], opciones)) lista.Add(c);
        return lista;
    }

    [Theory]
    [InlineData("x.zip")]
    [InlineData("x.tar.gz")]
    public async Task EncuentraNombresYLineas(string nombre)
    {
        using var carpeta = new CarpetaTemporal();
        var archivo = await Archivos.CrearAsync(carpeta, nombre);

        var porNombre = await BuscarAsync(archivo, new OpcionesDeBusqueda { Mascaras = ["*.md"] });
        Assert.Equal("docs/b.md", Assert.Single(porNombre).Entrada);
        Assert.Null(porNombre[0].Linea);

        // Case-insensitive by default; the binary c.dat also holds the text but is skipped.
        var porTexto = Assert.Single(await BuscarAsync(archivo, new OpcionesDeBusqueda { Texto = "aguja" }));
        Assert.Equal(("docs/a.txt", 2, "Aqui hay una Aguja"), (porTexto.Entrada, porTexto.Linea, porTexto.Fragmento));

        Assert.Empty(await BuscarAsync(archivo, new OpcionesDeBusqueda { Texto = "aguja", DistinguirMayusculas = true, Mascaras = ["*.txt"] }));
        Assert.Equal(2, (await BuscarAsync(archivo, new OpcionesDeBusqueda { Texto = "aguja", IncluirBinarios = true })).Count);
        Assert.Empty(await BuscarAsync(archivo, new OpcionesDeBusqueda { Texto = "aguja", TamanoMaximo = 10 }));
    }
}
