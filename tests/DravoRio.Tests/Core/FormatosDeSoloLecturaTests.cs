using DravoRio.Core;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Formats.Rar;
using DravoRio.Core.Options;

namespace DravoRio.Tests.Core;

/// <summary>ISO, ARJ y RAR a través de <see cref="ArchiveManager"/>, como los abre el programa.</summary>
public class FormatosDeSoloLecturaTests
{
    internal static async Task<List<ArchiveEntry>> Listar(string ruta)
    {
        var (proveedor, _) = new ArchiveManager().AbrirParaLeer(ruta);
        var entradas = new List<ArchiveEntry>();
        await foreach (var e in proveedor.ListarAsync(ruta, ArchiveOptions.Predeterminadas)) entradas.Add(e);
        return entradas;
    }

    [Theory]
    [InlineData("iso", ArchiveFormat.Iso)]
    [InlineData("arj", ArchiveFormat.Arj)]
    public async Task IsoYArjHechosConDebianSeListanPruebanYExtraen(string tipo, ArchiveFormat formato)
    {
        using var carpeta = new CarpetaTemporal();
        var ruta = tipo == "iso" ? ArchivosDePrueba.Iso(carpeta) : ArchivosDePrueba.Arj(carpeta);
        var (proveedor, deteccion) = new ArchiveManager().AbrirParaLeer(ruta);
        Assert.Equal(formato, deteccion.Formato);

        var archivos = (await Listar(ruta)).Where(e => !e.EsDirectorio).OrderBy(e => e.Ruta, StringComparer.Ordinal).ToList();
        Assert.Equal(["a.txt", "sub/b.txt"], archivos.Select(e => e.Ruta));
        Assert.Equal(new FileInfo(carpeta.En("origen", "a.txt")).Length, archivos[0].Tamano);

        var prueba = await proveedor.ProbarAsync(ruta, ArchiveOptions.Predeterminadas);
        Assert.True(prueba.TodoCorrecto, string.Join("; ", prueba.Incidencias));
        Assert.Equal(2, prueba.EntradasCorrectas);

        var destino = carpeta.En("destino");
        var extraccion = await proveedor.ExtraerAsync(ruta, destino, new ExtractOptions());
        Assert.False(extraccion.HuboErrores, string.Join("; ", extraccion.Incidencias));
        Assert.Equal(File.ReadAllText(carpeta.En("origen", "a.txt")), File.ReadAllText(Path.Combine(destino, "a.txt")));
        Assert.Equal("adios", File.ReadAllText(Path.Combine(destino, "sub", "b.txt")));
    }

    [Fact]
    public async Task UnRar5EscritoAManoSeLeePruebaYExtrae()
    {
        using var carpeta = new CarpetaTemporal();
        // Archive flag 0x08: recovery record present, which only the main header tells.
        var ruta = ArchivosDePrueba.Rar5(carpeta.En("x.rar"), 0x08, ("docs/hola.txt", "hola desde rar"), ("b.txt", "bb"));
        var (proveedor, deteccion) = new ArchiveManager().AbrirParaLeer(ruta);
        Assert.Equal(ArchiveFormat.Rar5, deteccion.Formato);

        var entradas = await Listar(ruta);
        Assert.Equal(["docs/hola.txt", "b.txt"], entradas.Select(e => e.Ruta));
        Assert.Equal(14, entradas[0].Tamano);

        var info = await proveedor.ObtenerInformacionAsync(ruta, ArchiveOptions.Predeterminadas);
        Assert.Equal(ArchiveFormat.Rar5, info.Formato);
        Assert.True(info.TieneRegistroDeRecuperacion);
        Assert.False(info.Solido);

        var prueba = await proveedor.ProbarAsync(ruta, ArchiveOptions.Predeterminadas);
        Assert.True(prueba.TodoCorrecto, string.Join("; ", prueba.Incidencias));

        var destino = carpeta.En("destino");
        await proveedor.ExtraerAsync(ruta, destino, new ExtractOptions());
        Assert.Equal("hola desde rar", File.ReadAllText(Path.Combine(destino, "docs", "hola.txt")));
    }

    [Theory]
    // RAR 4 MAIN_HEAD (type 0x73) with flags 0x00C9: volume, solid, recovery record, encrypted headers.
    [InlineData("526172211A0700" + "0000" + "73" + "C900", ArchiveFormat.Rar4, true, true, true, true)]
    // RAR 5 whose first header is HEAD_CRYPT (type 4): nothing more can be read, and nothing throws.
    [InlineData("526172211A070100" + "00000000" + "0F" + "04" + "0000", ArchiveFormat.Rar5, false, true, false, false)]
    // RAR 5 main header, archive flags 0x05: volume and solid.
    [InlineData("526172211A070100" + "00000000" + "03" + "01" + "00" + "05", ArchiveFormat.Rar5, true, false, true, false)]
    public void LaCabeceraPrincipalDaLasBanderas(string hex, ArchiveFormat version, bool solido, bool cifrados, bool volumen, bool recuperacion)
    {
        using var carpeta = new CarpetaTemporal();
        var ruta = carpeta.En("x.rar");
        File.WriteAllBytes(ruta, Convert.FromHexString(hex));
        Assert.Equal(new DatosDeCabeceraRar(true, version, solido, cifrados, volumen, recuperacion), RarCabeceraPrincipal.Leer(ruta));

        File.WriteAllText(ruta, "no soy un rar");
        Assert.False(RarCabeceraPrincipal.Leer(ruta).Reconocida);
    }

    [Fact]
    public void LosVolumenesRarSeNombranDesdeElPrimero()
    {
        using var carpeta = new CarpetaTemporal();
        foreach (var n in new[] { "n.part01.rar", "n.part03.rar", "v.rar", "v.r00", "v.r01" }) File.WriteAllText(carpeta.En(n), "");

        Assert.Equal(carpeta.En("n.part01.rar"), RarVolumenes.PrimerVolumen(carpeta.En("n.part03.rar")));
        Assert.Equal(carpeta.En("v.rar"), RarVolumenes.PrimerVolumen(carpeta.En("v.r01")));
        // The missing part 2 stays in the set, so the caller sees the gap.
        Assert.Equal(["n.part01.rar", "n.part02.rar", "n.part03.rar"],
            RarVolumenes.Conjunto(carpeta.En("n.part01.rar")).Select(Path.GetFileName));
        Assert.Equal(["v.rar", "v.r00", "v.r01"], RarVolumenes.Conjunto(carpeta.En("v.rar")).Select(Path.GetFileName));
    }
}
