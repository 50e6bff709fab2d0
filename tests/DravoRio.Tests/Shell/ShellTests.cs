/*
 * Drives the desktop integration through the shell verb. The Linux test points XDG_DATA_HOME at a
 * temporary folder, then runs a dry run, a real install, status and uninstall, checks the files
 * written under that folder, validates the desktop entry with desktop-file-validate, and restores
 * the variable in finally. The Mac test calls IntegracionDeMac directly in simulate mode and
 * checks the listed steps and warnings while nothing is reported as installed.
 */
using System.Text.Json;
using DravoRio.Shell;
using DravoRio.Shell.Mac;
using DravoRio.Tests.Core;
using static DravoRio.Tests.Cli.Consola;

namespace DravoRio.Tests.Shell;

/// <summary>La integración con el escritorio, por <c>dravorio shell</c> como la arma Main.</summary>
[Collection("Consola")]
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class ShellTests
{
    [Fact]
    public async Task Linux_InstalarConsultarYDesinstalar()
    {
        using var dir = new CarpetaTemporal();
        var antes = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.En("datos"));
        try
        {
            // -n is a dry run: it exits 0 and never creates the data folder.
            var (simulado, _, _) = await Dravorio("shell", "install", "-n");
            Assert.Equal(0, simulado);
            Assert.False(Directory.Exists(dir.En("datos")));

            // A folder with a space stays one argument of Exec.
            var (instalado, _, _) = await Dravorio("shell", "install", "--ejecutable", dir.En("mi bin", "dravorio"));
            Assert.Equal(0, instalado);
            var entrada = File.ReadAllText(dir.En("datos", "applications", "dravorio.desktop"));
            // %f hands the chosen file to the l verb, after the quoted executable path.
            Assert.Contains($"Exec=\"{dir.En("mi bin", "dravorio")}\" l %f", entrada);
            Assert.True(File.Exists(dir.En("datos", "mime", "packages", "dravorio.xml")));
            Assert.True(File.Exists(dir.En("datos", "kio", "servicemenus", "dravorio.desktop")));
            Assert.True(File.Exists(dir.En("datos", "icons", "hicolor", "48x48", "apps", "dravorio.png")));
            var guion = dir.En("datos", "nautilus", "scripts", "Comprobar con DravoRio");
            // The Nautilus script must carry the user-execute bit.
            Assert.True(File.GetUnixFileMode(guion).HasFlag(UnixFileMode.UserExecute));
            ArchivosDePrueba.Ejecutar(dir.Ruta, "desktop-file-validate", dir.En("datos", "applications", "dravorio.desktop"));

            var (estado, json, _) = await Dravorio("shell", "status", "--json");
            Assert.Equal(0, estado);
            Assert.Contains(".tar.gz", JsonDocument.Parse(json).RootElement.GetProperty("asociaciones")
                .EnumerateArray().Select(e => e.GetString()));

            var (quitado, _, _) = await Dravorio("shell", "uninstall");
            Assert.Equal(0, quitado);
            Assert.False(File.Exists(guion));
            // After uninstall no dravorio icon remains at any size, and status then exits 1.
            Assert.Empty(Directory.EnumerateFiles(dir.En("datos", "icons"), "dravorio*", SearchOption.AllDirectories));
            Assert.Equal(1, (await Dravorio("shell", "status")).Codigo);
        }
        finally
        {
            // Restored even when an assertion fails, because the variable applies to the whole
            // process.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", antes);
        }
    }

    [Fact]
    public async Task Mac_SimularListaLosPasosSinEscribir()
    {
        var integracion = new IntegracionDeMac();

        var resultado = await integracion.InstalarAsync(new OpcionesDeIntegracion { RutaDelEjecutable = "/opt/dravorio/dravorio", Simular = true });

        Assert.True(resultado.Simulado);
        Assert.Contains(resultado.Pasos, p => p.Donde.EndsWith("DravoRio.app/Contents/Info.plist", StringComparison.Ordinal));
        Assert.Contains(resultado.Avisos, a => a.Contains("Automator", StringComparison.Ordinal));
        Assert.False((await integracion.ConsultarAsync()).Instalado);
    }
}
