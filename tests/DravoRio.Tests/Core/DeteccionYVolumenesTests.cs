using DravoRio.Core;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Detection;
using DravoRio.Core.IO;
using DravoRio.Core.Options;

namespace DravoRio.Tests.Core;

/// <summary>Formato por la firma y archivos partidos en volúmenes numerados.</summary>
public class DeteccionYVolumenesTests
{
    [Theory]
    [InlineData("504B0304", ArchiveFormat.Zip)]
    [InlineData("526172211A070100", ArchiveFormat.Rar5)]
    [InlineData("526172211A0700", ArchiveFormat.Rar4)]
    [InlineData("1F8B0800", ArchiveFormat.Gzip)]
    [InlineData("FD377A585A00", ArchiveFormat.Xz)]
    [InlineData("60EA2B00", ArchiveFormat.Arj)]
    [InlineData("0000000000", ArchiveFormat.Desconocido)]
    public void ElFormatoSaleDeLaFirmaYNoDelNombre(string firma, ArchiveFormat esperado)
    {
        using var carpeta = new CarpetaTemporal();
        var ruta = carpeta.En("sin-pistas.zip");
        File.WriteAllBytes(ruta, [.. Convert.FromHexString(firma), .. new byte[600]]);
        Assert.Equal(esperado, FormatDetector.Detectar(ruta).Formato);
    }

    [Fact]
    public async Task UnaIsoPartidaSeAbrePorCualquierParteYPorElNombreSinParte()
    {
        using var carpeta = new CarpetaTemporal();
        var iso = ArchivosDePrueba.Iso(carpeta);
        var bytes = File.ReadAllBytes(iso);
        // The cut falls inside the volume descriptors, so detection and reading both cross it.
        File.WriteAllBytes(iso + ".001", bytes[..0x8003]);
        File.WriteAllBytes(iso + ".002", bytes[0x8003..]);
        File.Delete(iso);

        foreach (var ruta in new[] { iso + ".002", iso })
        {
            var (proveedor, deteccion) = new ArchiveManager().AbrirParaLeer(ruta);
            Assert.Equal(ArchiveFormat.Iso, deteccion.Formato);
            var entradas = await FormatosDeSoloLecturaTests.Listar(ruta);
            Assert.Contains(entradas, e => e.Ruta == "sub/b.txt");
            var info = await proveedor.ObtenerInformacionAsync(ruta, ArchiveOptions.Predeterminadas);
            Assert.Equal(bytes.Length, info.TamanoFisico);
        }

        using var flujo = Volumenes.AbrirLectura(iso + ".002");
        flujo.Position = 0x8000;
        var leidos = new byte[bytes.Length - 0x8000];
        flujo.ReadExactly(leidos);
        Assert.Equal(bytes[0x8000..], leidos);
    }

    [Theory]
    [InlineData("a.zip.003", "a.zip.001")]
    [InlineData("a.zip", "a.zip.001")]
    [InlineData("b.part3.rar", "b.part1.rar")]
    [InlineData("c.r01", "c.rar")]
    [InlineData("d.7z", null)]
    [InlineData("e.zip.002", null)]
    public void LaPrimeraParteSaleDeCualquierVolumen(string ruta, string? primera)
    {
        using var carpeta = new CarpetaTemporal();
        foreach (var n in new[] { "a.zip.001", "a.zip.002", "b.part1.rar", "c.rar", "d.7z" }) File.WriteAllText(carpeta.En(n), "");
        Assert.Equal(primera is null ? null : carpeta.En(primera), Volumenes.PrimeraParte(carpeta.En(ruta)));
    }
}
