/*
 * Converts archives between formats with ArchiveConverter. A clean 7z to tar.gz conversion must
 * keep the same sorted file list, report the real destination size and delete the source when
 * asked. A source cut to half its length must report errors and stay on disk.
 */
using DravoRio.Core;
using DravoRio.Core.Conversion;
using DravoRio.Core.Options;

namespace DravoRio.Tests.Extra;

public class ConversionTests
{
    [Fact]
    public async Task ConvierteConLosMismosFicherosYBorraElOrigenSiSePide()
    {
        const string origen = "x.7z", destino = "x.tar.gz";
        using var carpeta = new CarpetaTemporal();
        var ruta = await Archivos.CrearAsync(carpeta, origen);
        // The file list is captured before converting, because the source is deleted afterwards.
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
        // When the conversion had errors, the source is kept even though deletion was requested.
        Assert.False(resultado.OriginalBorrado);
        Assert.True(File.Exists(ruta));
    }
}
