using System.Diagnostics;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Sfx;

namespace DravoRio.Tests.Sfx;

/// <summary>
/// Publica una sola vez (si aun no lo estan) los extractores de esta plataforma y de win-x64 con
/// build/publicar-sfx.ps1, como haria quien sigue el README.
/// </summary>
public sealed class ExtractoresPublicados
{
    public ExtractoresPublicados()
    {
        var raiz = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(raiz.FullName, "DravoRio.sln"))) raiz = raiz.Parent!;
        foreach (var rid in new[] { LocalizadorDeStub.PlataformaActual, "win-x64" }.Where(r => LocalizadorDeStub.Buscar(r) is null))
        {
            Ejecutar(raiz.FullName, "dotnet", "tool restore");
            var (codigo, salida, error) = Ejecutar(raiz.FullName, "dotnet", $"pwsh -NoProfile -File build/publicar-sfx.ps1 -Rid {rid}");
            Assert.True(codigo == 0, salida + error);
        }
    }

    /// <summary>Ejecuta un programa y devuelve su codigo y lo que escribio.</summary>
    public static (int Codigo, string Salida, string Error) Ejecutar(string carpeta, string programa, string argumentos,
        params (string Nombre, string Valor)[] entorno)
    {
        var inicio = new ProcessStartInfo(programa, argumentos)
        {
            WorkingDirectory = carpeta, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
        };
        foreach (var (nombre, valor) in entorno) inicio.Environment[nombre] = valor;
        using var proceso = Process.Start(inicio)!;
        proceso.StandardInput.Close();
        var error = proceso.StandardError.ReadToEndAsync();
        var salida = proceso.StandardOutput.ReadToEnd();
        proceso.WaitForExit();
        return (proceso.ExitCode, salida, error.Result);
    }
}

public sealed class SfxTests(ExtractoresPublicados _) : IClassFixture<ExtractoresPublicados>
{
    /// <summary>Una imagen ISO con dos ficheros, hecha con genisoimage.</summary>
    private static string CrearArchivo(CarpetaTemporal tmp)
    {
        tmp.Escribir("origen/leeme.txt", "hola sfx");
        tmp.Escribir("origen/datos/uno.txt", "uno");
        var (codigo, _, error) = ExtractoresPublicados.Ejecutar(tmp.Ruta, "genisoimage",
            $"-quiet -R -J -o {tmp.En("datos.iso")} {tmp.En("origen")}");
        Assert.True(codigo == 0, error);
        return tmp.En("datos.iso");
    }

    [Fact]
    public async Task ElAutoextraibleDeEstaPlataformaExtraeSinPreguntasEnSuCarpetaDestino()
    {
        using var tmp = new CarpetaTemporal();
        var archivo = CrearArchivo(tmp);
        var configuracion = await CreadorDeSfx.CompletarConfiguracionAsync(
            new SfxConfiguracion { Titulo = "Prueba", CarpetaDestino = "$DRAVORIO_PRUEBA/instalado" }, archivo);
        var hecho = await CreadorDeSfx.CrearAsync(new OpcionesDeSfx(
            archivo, tmp.En("datos"), LocalizadorDeStub.PlataformaActual, configuracion));

        Assert.Equal(3, configuracion.Entradas);
        var (codigo, salida, error) = ExtractoresPublicados.Ejecutar(tmp.Ruta, hecho.Ruta, "--sin-preguntas",
            ("DRAVORIO_PRUEBA", tmp.En("destino")));

        Assert.True(codigo == 0, salida + error);
        Assert.StartsWith("Prueba", salida);
        Assert.Equal("hola sfx", File.ReadAllText(tmp.En("destino", "instalado", "leeme.txt")));
        Assert.Equal("uno", File.ReadAllText(tmp.En("destino", "instalado", "datos", "uno.txt")));
    }

    [Fact]
    public async Task SinExtractorPublicadoFallaConElMensajeDelCore()
    {
        using var tmp = new CarpetaTemporal();
        var archivo = tmp.Escribir("x.zip", "no importa");

        var ex = await Assert.ThrowsAsync<DravoRioException>(() => CreadorDeSfx.CrearAsync(
            new OpcionesDeSfx(archivo, tmp.En("x"), "osx-arm64", new SfxConfiguracion())));

        Assert.Contains("build/publicar-sfx.ps1 -Rid osx-arm64", ex.Message);
        Assert.False(File.Exists(tmp.En("x")));
    }

    [Fact]
    public async Task ElIconoEntraEnElExtractorDeWindowsYLoQueNoCabeSeDescarta()
    {
        using var tmp = new CarpetaTemporal();
        var archivo = CrearArchivo(tmp);
        var pequena = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
        var enorme = new byte[300_000];
        var ico = tmp.En("propio.ico");
        File.WriteAllBytes(ico, Ico(pequena, enorme));

        var hecho = await CreadorDeSfx.CrearAsync(new OpcionesDeSfx(
            archivo, tmp.En("datos.exe"), "win-x64", new SfxConfiguracion(), ico));

        Assert.Equal(new IconoDePe.Resultado(true, 1, 1, "1 imagen(es) no cabian en los huecos del extractor."), hecho.Icono);
        var exe = File.ReadAllBytes(hecho.Ruta);
        Assert.True(exe.AsSpan().IndexOf(pequena) > 0);
        Assert.Equal(new FileInfo(archivo).Length, ColaDeSfx.Leer(hecho.Ruta).LongitudDelArchivo);

        // With only the image that fits nowhere, nothing changes and the reason says why.
        File.WriteAllBytes(ico, Ico(enorme));
        var antes = File.ReadAllBytes(hecho.Ruta);
        var nada = IconoDePe.Aplicar(hecho.Ruta, ico);
        Assert.False(nada.Cambiado);
        Assert.Contains("Ninguna imagen", nada.Motivo);
        Assert.Equal(antes, File.ReadAllBytes(hecho.Ruta));
    }

    [Fact]
    public async Task UnaColaDanadaDaUnErrorClaro()
    {
        using var tmp = new CarpetaTemporal();
        var archivo = CrearArchivo(tmp);
        var hecho = await CreadorDeSfx.CrearAsync(new OpcionesDeSfx(
            archivo, tmp.En("datos"), LocalizadorDeStub.PlataformaActual, new SfxConfiguracion { Silencioso = true }));
        using (var flujo = File.OpenWrite(hecho.Ruta)) flujo.SetLength(flujo.Length - 3);

        var (codigo, salida, error) = ExtractoresPublicados.Ejecutar(tmp.Ruta, hecho.Ruta, "");

        Assert.True(codigo == 2, salida + error);
        Assert.Contains("esta danado", error);
    }

    /// <summary>Un .ico con una imagen por cada bloque de bytes (el contenido no se interpreta).</summary>
    private static byte[] Ico(params byte[][] imagenes)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)imagenes.Length);
        var posicion = 6 + 16 * imagenes.Length;
        foreach (var imagen in imagenes)
        {
            w.Write((byte)32); w.Write((byte)32); w.Write((byte)0); w.Write((byte)0);
            w.Write((ushort)1); w.Write((ushort)32); w.Write(imagen.Length); w.Write(posicion);
            posicion += imagen.Length;
        }
        foreach (var imagen in imagenes) w.Write(imagen);
        return ms.ToArray();
    }
}
