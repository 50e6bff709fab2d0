/*
 * Tests the shared extraction rules through stored RAR 5 archives that ArchivosDePrueba.Rar5
 * writes by hand. Extraer opens each archive through ArchiveManager and calls the chosen
 * provider's ExtraerAsync. The tests check that unsafe paths are refused, how a file that already
 * exists is handled under each policy, and that an "overwrite all" answer stops further prompts.
 */
using DravoRio.Core;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Options;

namespace DravoRio.Tests.Core;

/// <summary>Reglas del extractor común (rutas inseguras, sobrescritura), a través de un RAR escrito a mano.</summary>
public class ExtractorTests
{
    private static Task<ExtractResult> Extraer(string ruta, string destino, ExtractOptions opciones) =>
        new ArchiveManager().AbrirParaLeer(ruta).Proveedor.ExtraerAsync(ruta, destino, opciones);

    [Fact]
    public async Task LasRutasQueSalenDelDestinoNoSeExtraen()
    {
        using var carpeta = new CarpetaTemporal();
        var absoluta = carpeta.En("absoluta.txt");
        // Three entries would land outside the destination: a plain "../" path, a "../" path that
        // first enters sub, and an absolute path inside the temporary folder. The fourth entry is
        // the only legitimate one.
        var ruta = ArchivosDePrueba.Rar5(carpeta.En("x.rar"), 0,
            ("../fuera.txt", "mal"), ("sub/../../fuera2.txt", "mal"), (absoluta, "mal"), ("bien.txt", "bien"));

        var resultado = await Extraer(ruta, carpeta.En("destino"), new ExtractOptions());

        Assert.False(File.Exists(carpeta.En("fuera.txt")));
        Assert.False(File.Exists(carpeta.En("fuera2.txt")));
        Assert.False(File.Exists(absoluta));
        Assert.Equal("bien", File.ReadAllText(carpeta.En("destino", "bien.txt")));
        // Each refused entry adds one Error incident, and bien.txt is still written, so extraction
        // goes on past the refused entries.
        Assert.Equal(3, resultado.Incidencias.Count(i => i.Gravedad == IssueSeverity.Error));
    }

    /// <summary>
    /// Omitir keeps the old file and counts it as skipped. Sobrescribir replaces it, and Renombrar
    /// keeps the old file while writing the new content to "a (1).txt".
    /// </summary>
    [Theory]
    [InlineData(OverwritePolicy.Omitir, "viejo", null)]
    [InlineData(OverwritePolicy.Sobrescribir, "nuevo", null)]
    [InlineData(OverwritePolicy.Renombrar, "viejo", "nuevo")]
    public async Task UnFicheroExistenteSigueLaPolitica(OverwritePolicy politica, string queda, string? renombrado)
    {
        using var carpeta = new CarpetaTemporal();
        var ruta = ArchivosDePrueba.Rar5(carpeta.En("x.rar"), 0, ("a.txt", "nuevo"));
        carpeta.Escribir("destino/a.txt", "viejo");

        var resultado = await Extraer(ruta, carpeta.En("destino"), new ExtractOptions { PoliticaDeSobrescritura = politica });

        Assert.Equal(queda, File.ReadAllText(carpeta.En("destino", "a.txt")));
        // The value is null when no renamed copy was written.
        Assert.Equal(renombrado, File.Exists(carpeta.En("destino", "a (1).txt")) ? File.ReadAllText(carpeta.En("destino", "a (1).txt")) : null);
        Assert.Equal(politica == OverwritePolicy.Omitir ? 1 : 0, resultado.EntradasOmitidas);
    }

    [Fact]
    public async Task SobrescribirTodoSeRespondeUnaSolaVez()
    {
        using var carpeta = new CarpetaTemporal();
        var ruta = ArchivosDePrueba.Rar5(carpeta.En("x.rar"), 0, ("a.txt", "nuevo"), ("b.txt", "nuevo"), ("c.txt", "nuevo"));
        foreach (var n in new[] { "a.txt", "b.txt", "c.txt" }) carpeta.Escribir("destino/" + n, "viejo");
        var preguntas = new List<string>();

        // The Preguntar callback records the path of each entry it is asked about. It answers
        // SobrescribirTodo on the first call, which should cover the remaining conflicts.
        var resultado = await Extraer(ruta, carpeta.En("destino"), new ExtractOptions
        {
            PoliticaDeSobrescritura = OverwritePolicy.Preguntar,
            Preguntar = (destino, entrada, _) =>
            {
                preguntas.Add(entrada.Ruta);
                return ValueTask.FromResult(OverwriteDecision.SobrescribirTodo);
            },
        });

        // Only a.txt was asked about, yet all three files were extracted and now hold the new
        // content.
        Assert.Equal(["a.txt"], preguntas);
        Assert.Equal(3, resultado.ArchivosExtraidos);
        Assert.All(new[] { "a.txt", "b.txt", "c.txt" }, n => Assert.Equal("nuevo", File.ReadAllText(carpeta.En("destino", n))));
    }
}
