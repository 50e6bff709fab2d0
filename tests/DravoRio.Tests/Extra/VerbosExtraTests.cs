using System.Text.Json;
using static DravoRio.Tests.Cli.Consola;

namespace DravoRio.Tests.Extra;

/// <summary>Los verbos f, cv, b, rr y r por el comando raiz que arma Main.</summary>
[Collection("Consola")]
public sealed class VerbosExtraTests
{
    [Fact]
    public async Task F_EncuentraLineasYSinNadaSaleCon1()
    {
        using var dir = new CarpetaTemporal();
        var zip = await Archivos.CrearAsync(dir, "x.zip");
        var tgz = await Archivos.CrearAsync(dir, "x.tar.gz");

        var (codigo, salida, _) = await Dravorio("f", zip, tgz, "-t", "aguja");
        Assert.Equal(0, codigo);
        Assert.Contains("x.tar.gz::docs/a.txt:2: Aqui hay una Aguja", salida);
        Assert.Equal(1, (await Dravorio("f", zip, "-n", "*.xyz")).Codigo);
    }

    [Fact]
    public async Task Cv_BorraElOrigenSoloSiSalioBien()
    {
        using var dir = new CarpetaTemporal();
        var zip = await Archivos.CrearAsync(dir, "x.zip");

        Assert.Equal(0, (await Dravorio("cv", zip, dir.En("x.7z"), "--borrar-original")).Codigo);
        Assert.False(File.Exists(zip));
        Assert.Equal(["bin/c.dat", "docs/a.txt", "docs/b.md"], await Archivos.FicherosAsync(dir.En("x.7z")));
    }

    [Fact]
    public async Task B_DaSuDocumentoJson()
    {
        var (codigo, json, _) = await Dravorio("b", "--mb", "1", "--formato", "zip", "--nivel", "1", "--json");

        Assert.Equal(0, codigo);
        Assert.Equal(".zip", JsonDocument.Parse(json).RootElement.GetProperty("medidas")[0].GetProperty("formato").GetString());
    }

    [Fact]
    public async Task RrYR_ComprobarRepararYDemasiadoDano()
    {
        using var dir = new CarpetaTemporal();
        var datos = new byte[40_000];
        new Random(7).NextBytes(datos);
        File.WriteAllBytes(dir.En("datos.bin"), datos);
        var zip = dir.En("x.zip");
        Assert.Equal(0, (await Dravorio("a", zip, dir.En("datos.bin"))).Codigo);
        Assert.Equal(0, (await Dravorio("rr", zip)).Codigo);

        Pisar(zip, 20_000, 8);
        Assert.Equal(1, (await Dravorio("r", zip, "--comprobar")).Codigo);
        Assert.Equal(0, (await Dravorio("r", zip)).Codigo);
        Assert.Equal(0, (await Dravorio("t", zip)).Codigo);

        Pisar(zip, 10_000, 10_000);
        var (codigo, salida, _) = await Dravorio("r", zip);
        Assert.Equal(3, codigo);
        Assert.Contains("demasiado dano", salida);
    }

    private static void Pisar(string ruta, long posicion, int cuantos)
    {
        using var flujo = File.OpenWrite(ruta);
        flujo.Position = posicion;
        flujo.Write(new byte[cuantos].Select(_ => (byte)0x5A).ToArray());
    }
}
