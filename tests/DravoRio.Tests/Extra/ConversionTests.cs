using DravoRio.Core;
using DravoRio.Core.Conversion;
using DravoRio.Core.Options;

namespace DravoRio.Tests.Extra;

public class ConversionTests
{
    [Theory]
    [InlineData("x.zip", "x.7z")]
    [InlineData("x.7z", "x.tar.gz")]
    public async Task ConvierteConLosMismosFicherosYBorraElOrigenSiSePide(string origen, string destino)
    {
        using var carpeta = new CarpetaTemporal();
        var ruta = await Archivos.CrearAsync(carpeta, origen);
        var esperados = await Archivos.FicherosAsync(ruta);

        var resultado = await new ArchiveConverter(new ArchiveManager()).ConvertirAsync(
            ruta, carpeta.En(destino), ArchiveOptions.Predeterminadas, borrarOriginal: true);

        Assert.False(resultado.HuboErrores);
        Assert.True(resultado.OriginalBorrado);
        Assert.False(File.Exists(ruta));
        Assert.Equal(esperados, await Archivos.FicherosAsync(carpeta.En(destino)));
        Assert.Equal(new FileInfo(carpeta.En(destino)).Length, resultado.TamanoDestino);
    }

    [Fact]
    public async Task UnOrigenConErroresNoSeBorra()
    {
        using var carpeta = new CarpetaTemporal();
        var ruta = await Archivos.CrearAsync(carpeta, "x.zip");
        // Cut the archive short so the extraction fails.
        using (var f = File.OpenWrite(ruta)) f.SetLength(f.Length / 2);

        var resultado = await new ArchiveConverter(new ArchiveManager()).ConvertirAsync(
            ruta, carpeta.En("y.zip"), ArchiveOptions.Predeterminadas, borrarOriginal: true);

        Assert.True(resultado.HuboErrores);
        Assert.False(resultado.OriginalBorrado);
        Assert.True(File.Exists(ruta));
    }
}
