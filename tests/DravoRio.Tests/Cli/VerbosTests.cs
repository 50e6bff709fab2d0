/*
 * Runs each verb through the root command that Main builds, using Consola.Dravorio to capture the
 * exit code and the output. Most tests read an ISO that genisoimage builds from the Origen files,
 * which hold a.txt and sub/b.txt, and check either the text output or fields of the --json output.
 * The expected exit codes are 0 for success, 1 when files were skipped, 2 for a missing archive,
 * and 4 for a wrong password on both a data-encrypted and a header-encrypted 7z. Two tests drive
 * the compiled binary in a pty so they can answer its overwrite prompts.
 */
using System.Text.Json;
using static DravoRio.Tests.Cli.Consola;
using static DravoRio.Tests.Core.ArchivosDePrueba;

namespace DravoRio.Tests.Cli;

/// <summary>Cada verbo por el comando raiz que arma Main.</summary>
[Collection("Consola")]
public sealed class VerbosTests
{
    [Fact]
    public async Task Ayuda_ListaCadaVerbo()
    {
        var (codigo, salida, _) = await Dravorio("--help");

        Assert.Equal(0, codigo);
        // The help output must name each of these nineteen verbs.
        foreach (var verbo in new[] { "a", "x", "e", "l", "t", "i", "u", "m", "d", "rn", "c", "cv", "f", "h", "b", "rr", "r", "sfx", "shell" })
        {
            // A help line must start with two spaces, then any number of names each followed by ",
            // ", then the verb followed by a space or a comma. For example, a line "  renombrar,
            // rn  ..." matches "rn", so a verb may appear as any of a command's aliases.
            Assert.Matches($@"(?m)^  ([\w-]+, )*{verbo}[ ,]", salida);
        }
    }

    [Fact]
    public async Task L_ListaEnTextoYEnJson()
    {
        using var dir = new CarpetaTemporal();
        var iso = Iso(dir);

        var (codigo, texto, _) = await Dravorio("l", iso);
        var (_, json, _) = await Dravorio("l", iso, "--json");

        Assert.Equal(0, codigo);
        Assert.Contains("sub/b.txt", texto);
        // Here "entradas" is 3, while `i` reports two files for the same image (see
        // I_DaLaInformacion).
        Assert.Equal(3, JsonDocument.Parse(json).RootElement.GetProperty("entradas").GetInt32());
    }

    [Fact]
    public async Task T_PruebaElArchivo()
    {
        using var dir = new CarpetaTemporal();

        var (codigo, json, _) = await Dravorio("t", Iso(dir), "--json");

        Assert.Equal(0, codigo);
        Assert.True(JsonDocument.Parse(json).RootElement.GetProperty("todoCorrecto").GetBoolean());
    }

    [Fact]
    public async Task I_DaLaInformacion()
    {
        using var dir = new CarpetaTemporal();

        var (codigo, json, _) = await Dravorio("i", Iso(dir), "--json");

        Assert.Equal(0, codigo);
        Assert.Equal(2, JsonDocument.Parse(json).RootElement.GetProperty("archivos").GetInt32());
    }

    [Fact]
    public async Task X_OmiteOSobrescribeLoQueYaExiste()
    {
        using var dir = new CarpetaTemporal();
        var iso = Iso(dir);
        var destino = dir.En("out");

        Assert.Equal(0, (await Dravorio("x", iso, destino)).Codigo);
        // After the first extraction both files exist, and a.txt is replaced with local content so
        // the next steps can show whether it is overwritten.
        File.WriteAllText(Path.Combine(destino, "a.txt"), "mio");

        var omitir = await Dravorio("x", iso, destino, "--sobrescritura", "omitir", "--json");
        // Under the skip policy the exit code is 1, and both a.txt and sub/b.txt count as skipped
        // because they already exist.
        Assert.Equal(1, omitir.Codigo);
        Assert.Equal(2, JsonDocument.Parse(omitir.Salida).RootElement.GetProperty("omitidos").GetInt32());
        Assert.Equal("mio", File.ReadAllText(Path.Combine(destino, "a.txt")));

        // `-y` overwrites without asking, so a.txt again matches the source file.
        Assert.Equal(0, (await Dravorio("x", iso, destino, "-y", "-q")).Codigo);
        Assert.Equal(File.ReadAllText(dir.En("origen", "a.txt")), File.ReadAllText(Path.Combine(destino, "a.txt")));
    }

    [Fact]
    public async Task E_ExtraeSinCarpetas()
    {
        using var dir = new CarpetaTemporal();

        // `e` drops folder structure, so sub/b.txt lands as plano/b.txt.
        var (codigo, _, _) = await Dravorio("e", Iso(dir), dir.En("plano"));

        Assert.Equal(0, codigo);
        Assert.Equal("adios", File.ReadAllText(dir.En("plano", "b.txt")));
    }

    [Fact]
    public async Task H_CalculaLaHuella()
    {
        using var dir = new CarpetaTemporal();
        var ruta = dir.Escribir("a.txt", "hola\n");

        // The file holds the five bytes "hola\n". The single file is element 0 of "archivos", and
        // its hex CRC-32 is upper-cased before comparing so the case of the digits does not
        // matter.
        var (codigo, json, _) = await Dravorio("h", ruta, "-a", "crc32", "--json");

        Assert.Equal(0, codigo);
        var crc = JsonDocument.Parse(json).RootElement.GetProperty("archivos")[0].GetProperty("crc32").GetString();
        Assert.Equal("D1DBAD78", crc?.ToUpperInvariant());
    }

    [Fact]
    public async Task ArchivoQueNoExiste_Da2ConUnaLineaYSinPila()
    {
        using var dir = new CarpetaTemporal();

        // For a missing archive the exit code is 2, stdout stays empty, and stderr holds one
        // non-empty line.
        var (codigo, salida, error) = await Dravorio("l", dir.En("nada.zip"));

        Assert.Equal(2, codigo);
        Assert.Empty(salida);
        Assert.Single(error.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task SieteZipCifrado_LaContrasenaEquivocadaDa4()
    {
        using var dir = new CarpetaTemporal();
        Origen(dir);
        // e.7z encrypts only the data, so it is tested with `x`. c.7z also sets -mhe=on to encrypt
        // the headers, so even `l` needs the password and returns 4 when given a wrong one.
        Ejecutar(dir.Ruta, SieteZip.SieteZipTests.SieteZ, "a", "-psecreto", "e.7z", "origen");
        Ejecutar(dir.Ruta, SieteZip.SieteZipTests.SieteZ, "a", "-psecreto", "-mhe=on", "c.7z", "origen");

        Assert.Equal(4, (await Dravorio("x", dir.En("e.7z"), dir.En("out"), "-p", "mala")).Codigo);
        Assert.Equal(4, (await Dravorio("l", dir.En("c.7z"), "-p", "mala")).Codigo);
        Assert.Equal(0, (await Dravorio("x", dir.En("c.7z"), dir.En("out"), "-p", "secreto")).Codigo);
    }

    [Fact]
    public void X_PreguntaPorCadaArchivoQueYaExiste()
    {
        // "out" is relative because the pty driver runs in the temporary folder, while the ISO
        // path is absolute.
        using var dir = new CarpetaTemporal();
        var iso = Iso(dir);
        dir.Escribir("out/a.txt", "mio");
        dir.Escribir("out/sub/b.txt", "mio");

        // "n" keeps a.txt, "s" overwrites sub/b.txt.
        var (codigo, pantalla) = EnTerminal(dir, ["n", "s"], "x", iso, "out");

        // Exit code 1 comes from the one file kept. The "Ya existe:" prompt ends in ':', which is
        // what makes the driver send each answer.
        Assert.Equal(1, codigo);
        Assert.Contains("Ya existe:", pantalla);
        Assert.Equal("mio", File.ReadAllText(dir.En("out", "a.txt")));
        Assert.Equal("adios", File.ReadAllText(dir.En("out", "sub", "b.txt")));
    }
}
