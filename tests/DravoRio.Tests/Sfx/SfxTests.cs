/*
 * Builds self-extracting executables from a ZIP made with the Core, both through the sfx verb and
 * through CreadorDeSfx directly, then runs them as real processes. The ExtractoresPublicados
 * fixture is created once for the test class: it finds the solution root and publishes the
 * extractor stubs for the current platform and win-x64 when LocalizadorDeStub cannot find them, so
 * the tests can count on both. Its Ejecutar helper starts a process with redirected streams,
 * optional stdin text and extra environment variables. The cases cover silent extraction into a
 * destination with an environment variable, the interactive prompt, a missing stub, a clashing
 * folder, icon embedding in the Windows stub, and a truncated executable.
 */
using System.Diagnostics;
using System.Text.Json;
using DravoRio.Core;
using DravoRio.Core.Options;
using DravoRio.Core.Sfx;
using DravoRio.Tests.Cli;

namespace DravoRio.Tests.Sfx;

/// <summary>
/// Publica una sola vez (si aun no lo estan) los extractores de esta plataforma y de win-x64 con
/// build/publicar-sfx.ps1, como haria quien sigue el README.
/// </summary>
public sealed class ExtractoresPublicados
{
    public ExtractoresPublicados()
    {
        // Walks up from the test output folder until DravoRio.sln appears, because the script path
        // is relative to that root.
        var raiz = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(raiz.FullName, "DravoRio.sln"))) raiz = raiz.Parent!;
        // Only platforms whose stub LocalizadorDeStub cannot find are published; when both are
        // found the constructor does nothing.
        foreach (var rid in new[] { LocalizadorDeStub.PlataformaActual, "win-x64" }.Where(r => LocalizadorDeStub.Buscar(r) is null))
        {
            // Local dotnet tools are restored before publishing, since the script is started
            // through dotnet pwsh.
            Ejecutar(raiz.FullName, "dotnet", "tool restore");
            var (codigo, salida, error) = Ejecutar(raiz.FullName, "dotnet", $"pwsh -NoProfile -File build/publicar-sfx.ps1 -Rid {rid}");
            // The script's output and error text become the failure message.
            Assert.True(codigo == 0, salida + error);
        }
    }

    /// <summary>Ejecuta un programa y devuelve su codigo y lo que escribio.</summary>
    public static (int Codigo, string Salida, string Error) Ejecutar(string carpeta, string programa, string argumentos,
        string entrada = "", params (string Nombre, string Valor)[] entorno)
    {
        var inicio = new ProcessStartInfo(programa, argumentos)
        {
            WorkingDirectory = carpeta, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
        };
        // These variables are added to the environment the child inherits from the test process.
        foreach (var (nombre, valor) in entorno) inicio.Environment[nombre] = valor;
        using var proceso = Process.Start(inicio)!;
        // Closing stdin after writing means a prompt reads the given text and then end of input,
        // instead of waiting.
        proceso.StandardInput.Write(entrada);
        proceso.StandardInput.Close();
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and block the child.
        var error = proceso.StandardError.ReadToEndAsync();
        var salida = proceso.StandardOutput.ReadToEnd();
        proceso.WaitForExit();
        return (proceso.ExitCode, salida, error.Result);
    }
}

[Collection("Consola")]
public sealed class SfxTests : IClassFixture<ExtractoresPublicados>
{
    /// <summary>Un ZIP con dos ficheros, hecho con el Core.</summary>
    private static async Task<string> CrearArchivo(CarpetaTemporal tmp)
    {
        // Two files under origen, one of them in a subfolder.
        tmp.Escribir("origen/leeme.txt", "hola sfx");
        tmp.Escribir("origen/datos/uno.txt", "uno");
        var archivo = tmp.En("datos.zip");
        await new ArchiveManager().AbrirParaEscribir(archivo).AgregarAsync(archivo, [tmp.En("origen")], new ArchiveOptions());
        return archivo;
    }

    [Fact]
    public async Task DravorioSfxHaceUnEjecutableQueExtraeSinPreguntasEnSuCarpetaDestino()
    {
        using var tmp = new CarpetaTemporal();
        var archivo = await CrearArchivo(tmp);

        // The destination holds an environment variable; the test sets DRAVORIO_PRUEBA only for
        // the child process, and the files land under tmp/destino/instalado, so it is expanded
        // when the executable runs.
        var (codigo, json, _) = await Consola.Dravorio("sfx", archivo, "--json", "--titulo", "Prueba",
            "--destino", "$DRAVORIO_PRUEBA/instalado", "--sin-preguntas");

        Assert.Equal(0, codigo);
        var hecho = JsonDocument.Parse(json).RootElement;
        Assert.Equal(4, hecho.GetProperty("entradas").GetInt32());
        // No arguments and no stdin input: with --sin-preguntas the run must finish without a
        // prompt, print the title first and extract.
        var (fin, salida, error) = ExtractoresPublicados.Ejecutar(tmp.Ruta, hecho.GetProperty("salida").GetString()!, "",
            entorno: ("DRAVORIO_PRUEBA", tmp.En("destino")));
        Assert.True(fin == 0, salida + error);
        Assert.StartsWith("Prueba", salida);
        Assert.Equal("hola sfx", File.ReadAllText(tmp.En("destino", "instalado", "origen", "leeme.txt")));
        Assert.Equal("uno", File.ReadAllText(tmp.En("destino", "instalado", "origen", "datos", "uno.txt")));
    }

    [Fact]
    public async Task SinPreguntasDesactivadoMuestraElMensajeYPreguntaLaCarpeta()
    {
        using var tmp = new CarpetaTemporal();
        var archivo = await CrearArchivo(tmp);
        // The configuration is completed against the archive before building; only Mensaje is set,
        // and silent mode stays off.
        var configuracion = await CreadorDeSfx.CompletarConfiguracionAsync(new SfxConfiguracion { Mensaje = "Lee esto" }, archivo);
        var hecho = await CreadorDeSfx.CrearAsync(new OpcionesDeSfx(archivo, tmp.En("datos"), null, configuracion));

        // Answers the destination prompt with elegida instead of the default shown in brackets.
        var (codigo, salida, error) = ExtractoresPublicados.Ejecutar(tmp.Ruta, hecho.Ruta, "", "elegida\n");

        Assert.True(codigo == 0, salida + error);
        // Line endings are normalised so the check also holds with \r\n.
        Assert.Contains("datos\nLee esto\nCarpeta de destino [datos]:", salida.ReplaceLineEndings("\n"));
        Assert.True(File.Exists(tmp.En("elegida", "origen", "leeme.txt")));
    }

    [Fact]
    public async Task SinExtractorPublicadoFallaConElMensajeDelCore()
    {
        using var tmp = new CarpetaTemporal();
        var archivo = await CrearArchivo(tmp);

        // The fixture publishes only the current platform and win-x64, so the verb expects no
        // osx-arm64 stub.
        var (codigo, _, error) = await Consola.Dravorio("sfx", archivo, "--target", "osx-arm64");

        // Exit code 2, and the error names the script command that would publish the missing stub.
        Assert.Equal(2, codigo);
        Assert.Contains("No hay un extractor publicado para osx-arm64", error);
        Assert.Contains("build/publicar-sfx.ps1 -Rid osx-arm64", error);
        // No executable is left at the default output path.
        Assert.False(File.Exists(tmp.En("datos")));
    }

    [Fact]
    public async Task UnaCarpetaConElNombreDelEjecutableFallaConElMensajeDelCore()
    {
        using var tmp = new CarpetaTemporal();
        var archivo = await CrearArchivo(tmp);
        // A folder already sits where the executable would be written, named after datos.zip
        // without its extension.
        Directory.CreateDirectory(tmp.En("datos"));

        var (codigo, _, error) = await Consola.Dravorio("sfx", archivo);

        Assert.Equal(2, codigo);
        Assert.Contains("Ya hay una carpeta", error);
    }

    [Fact]
    public async Task ElIconoEntraEnElExtractorDeWindowsYLoQueNoCabeSeDescarta()
    {
        using var tmp = new CarpetaTemporal();
        var archivo = await CrearArchivo(tmp);
        // 1 000 bytes of i × 7 form a pattern that can be found in the executable later; the 300
        // 000 zero bytes make the image that does not fit.
        var pequena = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
        var enorme = new byte[300_000];
        var ico = tmp.En("propio.ico");
        File.WriteAllBytes(ico, Ico(pequena, enorme));

        var (codigo, json, _) = await Consola.Dravorio("sfx", archivo, "--target", "win-x64", "--icono", ico, "--json");

        Assert.Equal(0, codigo);
        var icono = JsonDocument.Parse(json).RootElement.GetProperty("icono");
        Assert.True(icono.GetProperty("cambiado").GetBoolean());
        // The small image is embedded and the large one is dropped, one size each.
        Assert.Equal(1, icono.GetProperty("tamanos").GetInt32());
        Assert.Equal(1, icono.GetProperty("descartados").GetInt32());
        var exe = tmp.En("datos.exe");
        // The small image's bytes appear inside the executable, after its start.
        Assert.True(File.ReadAllBytes(exe).AsSpan().IndexOf(pequena) > 0);
        // After the icon change, the length read back through ColaDeSfx still equals the archive's
        // size.
        Assert.Equal(new FileInfo(archivo).Length, ColaDeSfx.Leer(exe).LongitudDelArchivo);

        // With only the image that fits nowhere, nothing changes and the reason says why.
        File.WriteAllBytes(ico, Ico(enorme));
        var antes = File.ReadAllBytes(exe);
        var nada = IconoDePe.Aplicar(exe, ico);
        Assert.False(nada.Cambiado);
        Assert.Contains("Ninguna imagen", nada.Motivo);
        // A refused icon leaves the executable byte-for-byte unchanged.
        Assert.Equal(antes, File.ReadAllBytes(exe));
    }

    [Fact]
    public async Task UnaColaDanadaDaUnErrorClaro()
    {
        using var tmp = new CarpetaTemporal();
        var archivo = await CrearArchivo(tmp);
        var hecho = await CreadorDeSfx.CrearAsync(new OpcionesDeSfx(
            archivo, tmp.En("datos"), LocalizadorDeStub.PlataformaActual, new SfxConfiguracion { Silencioso = true }));
        // Removing the last three bytes of the executable must make the extractor fail with exit
        // code 2 and say it is damaged.
        using (var flujo = File.OpenWrite(hecho.Ruta)) flujo.SetLength(flujo.Length - 3);

        var (codigo, salida, error) = ExtractoresPublicados.Ejecutar(tmp.Ruta, hecho.Ruta, "");

        Assert.True(codigo == 2, salida + error);
        Assert.Contains("esta danado", error);
    }

    /// <summary>Un .ico con una imagen por cada bloque de bytes (el contenido no se interpreta).</summary>
    private static byte[] Ico(params byte[][] imagenes)
    {
        // Writes the ICO header (reserved 0, type 1, image count), then one 16-byte entry per
        // image, then the image bytes in the same order.
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)imagenes.Length);
        // The first image starts after the 6-byte header and all entries; two images give offsets
        // 6 + 32 = 38 and 38 + 1 000 = 1 038.
        var posicion = 6 + 16 * imagenes.Length;
        foreach (var imagen in imagenes)
        {
            // Width and height 32, no palette, reserved 0; then 1 plane, 32 bits per pixel, the
            // byte count and the offset.
            w.Write((byte)32); w.Write((byte)32); w.Write((byte)0); w.Write((byte)0);
            w.Write((ushort)1); w.Write((ushort)32); w.Write(imagen.Length); w.Write(posicion);
            posicion += imagen.Length;
        }
        foreach (var imagen in imagenes) w.Write(imagen);
        return ms.ToArray();
    }
}
