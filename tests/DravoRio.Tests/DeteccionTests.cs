using DravoRio.Core.Abstractions;
using DravoRio.Core.Detection;

namespace DravoRio.Tests;

public class DeteccionTests
{
    [Fact]
    public void LaFirmaMandaSobreLaExtension()
    {
        using var carpeta = new CarpetaTemporal();
        var ruta = carpeta.En("en-realidad-7z.zip");
        File.WriteAllBytes(ruta, [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C, 0, 4, 0, 0, 0, 0]);
        Assert.Equal(ArchiveFormat.SevenZip, FormatDetector.Detectar(ruta).Formato);
    }
}
