using System.Text.Json;
using static DravoRio.Tests.Cli.Consola;

namespace DravoRio.Tests.Cli;

/// <summary>Los verbos que escriben, sobre un ZIP creado con <c>a</c>.</summary>
[Collection("Consola")]
public sealed class EdicionTests
{
    [Fact]
    public async Task A_CreaElArchivo()
    {
        using var dir = new CarpetaTemporal();

        var (codigo, json, _) = await Dravorio("a", dir.En("z.zip"), Origen(dir), "--json");

        Assert.Equal(0, codigo);
        Assert.Equal("ZIP", JsonDocument.Parse(json).RootElement.GetProperty("formato").GetString());
        Assert.Contains("src/sub/b.txt", Entradas(await Dravorio("l", dir.En("z.zip"), "--json")));
    }

    [Fact]
    public async Task A_ConPSinValor_PreguntaDosVecesSinEcoYCifra()
    {
        using var dir = new CarpetaTemporal();
        Origen(dir);

        var (codigo, pantalla) = EnTerminal(dir, ["secreto", "secreto"], "a", "s.zip", "src", "-p");

        Assert.Equal(0, codigo);
        Assert.Contains("Repite la contrasena:", pantalla);
        Assert.DoesNotContain("secreto", pantalla);
        Assert.Equal(4, (await Dravorio("x", dir.En("s.zip"), dir.En("out"), "-p", "mala")).Codigo);
        Assert.Equal(0, (await Dravorio("x", dir.En("s.zip"), dir.En("out"), "-p", "secreto")).Codigo);
    }

    [Fact]
    public async Task U_AgregaLoNuevo()
    {
        using var dir = new CarpetaTemporal();
        var zip = await Zip(dir);
        dir.Escribir("src/c.txt", "nuevo");

        var (codigo, json, _) = await Dravorio("u", zip, dir.En("src"), "--json");

        Assert.Equal(0, codigo);
        Assert.Equal(1, JsonDocument.Parse(json).RootElement.GetProperty("agregadas").GetInt32());
    }

    [Fact]
    public async Task M_ComprimeYBorraLosOriginales()
    {
        using var dir = new CarpetaTemporal();
        var zip = await Zip(dir);
        dir.Escribir("mv/m.txt", "m");

        var (codigo, _, _) = await Dravorio("m", zip, dir.En("mv"), "-q");

        Assert.Equal(0, codigo);
        Assert.False(Directory.Exists(dir.En("mv")));
        Assert.Contains("mv/m.txt", Entradas(await Dravorio("l", zip, "--json")));
    }

    [Fact]
    public async Task D_EliminaLaEntrada()
    {
        using var dir = new CarpetaTemporal();
        var zip = await Zip(dir);

        var (codigo, json, _) = await Dravorio("d", zip, "src/sub/b.txt", "--json");

        Assert.Equal(0, codigo);
        Assert.Equal(1, JsonDocument.Parse(json).RootElement.GetProperty("actualizadas").GetInt32());
        Assert.DoesNotContain("src/sub/b.txt", Entradas(await Dravorio("l", zip, "--json")));
    }

    [Fact]
    public async Task Rn_RenombraLaEntrada()
    {
        using var dir = new CarpetaTemporal();
        var zip = await Zip(dir);

        var (codigo, _, _) = await Dravorio("rn", zip, "src/a.txt", "src/A.txt");

        Assert.Equal(0, codigo);
        Assert.Contains("src/A.txt", Entradas(await Dravorio("l", zip, "--json")));
    }

    [Fact]
    public async Task C_GuardaMuestraYBorraElComentario()
    {
        using var dir = new CarpetaTemporal();
        var zip = await Zip(dir);

        Assert.Equal(0, (await Dravorio("c", zip, "un comentario")).Codigo);
        var (_, json, _) = await Dravorio("c", zip, "--json");
        Assert.Equal("un comentario", JsonDocument.Parse(json).RootElement.GetProperty("comentario").GetString());

        Assert.Equal(0, (await Dravorio("c", zip, "--borrar")).Codigo);
        Assert.Contains("no tiene comentario", (await Dravorio("c", zip)).Salida);
    }

    private static async Task<string> Zip(CarpetaTemporal dir)
    {
        var (codigo, _, error) = await Dravorio("a", dir.En("z.zip"), Origen(dir), "-q");
        Assert.True(codigo == 0, error);
        return dir.En("z.zip");
    }

    private static List<string?> Entradas((int Codigo, string Salida, string Error) listado) =>
        JsonDocument.Parse(listado.Salida).RootElement.GetProperty("detalle").EnumerateArray()
            .Select(e => e.GetProperty("ruta").GetString()).ToList();
}
