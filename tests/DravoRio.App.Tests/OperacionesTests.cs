/*
 * Drives the main window's archive operations end to end on the headless platform: compressing
 * through the wizard, encrypting, pausing and cancelling progress, extracting, testing, deleting,
 * viewing, repairing, converting, building self-extracting files and checking for updates in the
 * About box. Most tests build a Banco and queue the answers its prepared dialogs will return
 * before running the command that asks for them, so the order of the Enqueue calls must match the
 * order in which the view model asks. Commands that open the wizard are started without awaiting;
 * the test waits for the wizard window, fills its view model, raises a click on its Comprimir
 * button and only then awaits the command's task. ServidorDeVersiones runs a python3 script as a
 * child process that serves a version file, and keeps the address the script prints.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DravoRio.App.Idiomas;
using DravoRio.App.VistaModelos;
using DravoRio.App.Vistas;
using DravoRio.Tests;
using static DravoRio.App.Tests.VentanaPrincipalTests;

namespace DravoRio.App.Tests;

/// <summary>Las operaciones de la ventana (issue 11), por sus órdenes y sus ventanas reales.</summary>
public class OperacionesTests
{
    /// <summary>
    /// Writes the sample folder and packs it with 7zz into the named archive (a name ending in
    /// .tar.gz would go through tar instead), then opens it with the Abrir command; if nothing got
    /// opened, the status message becomes the failure text.
    /// </summary>
    private static async Task<(Banco Banco, string Archivo)> AbiertoAsync(CarpetaTemporal carpeta, string nombre = "datos.zip")
    {
        string archivo = Muestras.Crear(Muestras.Datos(carpeta), carpeta.En(nombre));
        var banco = new Banco();
        await banco.AbrirAsync(archivo);
        Assert.True(banco.Modelo.HayArchivo, banco.Modelo.MensajeDeEstado);
        return (banco, archivo);
    }

    /// <summary>
    /// Single throws unless exactly one entry in the current listing has that name, so the name
    /// must be visible in the folder the model is showing; the Eliminar and Ver tests act on this
    /// selection.
    /// </summary>
    private static EntradaViewModel Elegir(VentanaPrincipalViewModel m, string nombre)
    {
        m.EntradaSeleccionada = m.Entradas.Single(e => e.Nombre == nombre);
        return m.EntradaSeleccionada;
    }

    /// <summary>
    /// First throws if no button's content equals the text, so the text must be the exact label in
    /// the window's current language; raising the Click routed event runs the window's Click
    /// handlers.
    /// </summary>
    private static void Pulsar(Window ventana, string texto) =>
        ventana.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, texto))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task El_asistente_comprime_con_lo_elegido_y_abre_el_archivo_nuevo()
    {
        using var carpeta = new CarpetaTemporal();
        string datos = Muestras.Datos(carpeta);
        var banco = new Banco();
        var m = banco.Modelo;
        string salida = carpeta.En("nuevo.7z");

        // Kept as a task and awaited only after the wizard has been filled in and confirmed.
        Task nuevo = m.NuevoCommand.ExecuteAsync(null);
        var asistente = await banco.VentanaAbiertaAsync<AsistenteDeCompresion>();
        var a = (AsistenteViewModel)asistente.DataContext!;
        // Each queued answer is taken by exactly one dialog request, in order: this list answers
        // the multi-file picker of AnadirArchivos and the folder below answers AnadirCarpeta; an
        // empty queue makes Dequeue throw.
        banco.Dialogos.Varios.Enqueue([Path.Combine(datos, "a.txt")]);
        await a.AnadirArchivosCommand.ExecuteAsync(null);
        banco.Dialogos.Carpetas.Enqueue(Path.Combine(datos, "docs"));
        await a.AnadirCarpetaCommand.ExecuteAsync(null);
        a.Formato = ".7z";
        Assert.True(a.AdmiteSolido);
        a.Nivel = 5;
        a.Metodo = "lzma";
        a.Solido = true;
        // The pattern drops docs/sub/c.md, which is why the .md filter further down finds nothing.
        a.Excluir = "*.md";
        a.Comentario = "creado por la prueba";
        // Answers the save dialog that ElegirSalida opens, sending the archive to nuevo.7z.
        banco.Dialogos.Guardados.Enqueue(salida);
        await a.ElegirSalidaCommand.ExecuteAsync(null);
        Pulsar(asistente, m.T.Comprimir);
        await nuevo;

        // The progress window was shown for the job and closed at the end; the new archive is open.
        Assert.Single(banco.Ventanas.Progresos);
        // The progress window closes asynchronously, so the test polls for it to leave the owned
        // windows instead of asserting at once.
        await Esperar(() => !banco.Ventana.OwnedWindows.OfType<VentanaDeProgreso>().Any());
        Assert.Equal(salida, m.RutaDelArchivo);
        Assert.True(m.Informacion!.Solido);
        Assert.Equal(["docs", "a.txt"], m.Entradas.Select(e => e.Nombre));
        m.Filtro = ".txt";
        // The filter matches across the whole archive, so docs/b.txt appears next to a.txt;
        // Order() is used because only membership is checked here.
        Assert.Equal(["a.txt", "b.txt"], m.Entradas.Select(e => e.Nombre).Order());
        m.Filtro = ".md";
        Assert.Empty(m.Entradas); // excluded
        banco.Ventana.Close();
    }

    [AvaloniaFact]
    public async Task El_asistente_cifra_un_zip_con_contrasena()
    {
        using var carpeta = new CarpetaTemporal();
        string datos = Muestras.Datos(carpeta);
        var banco = new Banco();
        var m = banco.Modelo;

        Task nuevo = m.NuevoCommand.ExecuteAsync(null);
        var asistente = await banco.VentanaAbiertaAsync<AsistenteDeCompresion>();
        var a = (AsistenteViewModel)asistente.DataContext!;
        banco.Dialogos.Varios.Enqueue([Path.Combine(datos, "a.txt")]);
        await a.AnadirArchivosCommand.ExecuteAsync(null);
        a.Formato = ".zip";
        a.Contrasena = "clave";
        Pulsar(asistente, m.T.Comprimir);
        await nuevo;

        // With no ElegirSalida call the archive lands next to the first added file, named after it
        // with the chosen extension: datos/a.txt gives datos/a.zip.
        Assert.Equal(Path.Combine(carpeta.Ruta, "datos", "a.zip"), m.RutaDelArchivo);
        Assert.True(m.Informacion!.TieneEntradasCifradas);
        banco.Ventana.Close();
    }

    [AvaloniaFact]
    public async Task La_ventana_de_progreso_pausa_pasa_a_segundo_plano_cancela_y_se_cierra()
    {
        // Uses the real window service directly, without Banco, so the progress window under test
        // is the actual one.
        var ventana = new VentanaPrincipal();
        ventana.Show();
        var servicio = new DravoRio.App.Servicios.ServicioDeVentanas(ventana);
        var avances = 0;
        // The callback counts the reports that get through; Interlocked because they arrive on a
        // pool thread.
        using var progreso = new ProgresoViewModel("prueba", _ => Interlocked.Increment(ref avances));
        servicio.AbrirProgreso(progreso);
        var abierta = ventana.OwnedWindows.OfType<VentanaDeProgreso>().Single();
        Assert.True(abierta.IsVisible);

        // Paused, a report from the worker waits at the gate until Resume.
        progreso.AlternarPausaCommand.Execute(null);
        Assert.Equal(progreso.T.Reanudar, progreso.TextoDePausa);
        // Report is called from Task.Run because while paused it blocks, and blocking the test's
        // own thread would keep the resume below from ever running.
        var trabajo = Task.Run(() => progreso.Progreso.Report(new Core.Progress.ArchiveProgress { EntradaActual = "x" }));
        // Gives a report that was not held time to get through; avances still at 0 shows it waited
        // at the gate.
        await Task.Delay(100);
        Assert.Equal(0, avances);
        progreso.AlternarPausaCommand.Execute(null);
        await trabajo;
        Assert.Equal(1, avances);

        // Sending to background only hides the window: it stays owned until Terminar, as the wait
        // at the end checks.
        progreso.SegundoPlanoCommand.Execute(null);
        await Esperar(() => !abierta.IsVisible);
        // Cancelling only signals the token; closing the window is still left to Terminar.
        progreso.CancelarCommand.Execute(null);
        Assert.True(progreso.Cancelacion.IsCancellationRequested);
        progreso.Terminar();
        await Esperar(() => !ventana.OwnedWindows.Contains(abierta));
        ventana.Close();
    }

    [AvaloniaFact]
    public async Task Cancelar_en_el_progreso_detiene_la_compresion()
    {
        using var carpeta = new CarpetaTemporal();
        string datos = Muestras.Datos(carpeta);
        var banco = new Banco();
        var m = banco.Modelo;
        // Cancels the job as soon as its progress window appears; the expected result is the
        // Cancelado status and no archive open.
        banco.Ventanas.AlAbrirProgreso = p => p.CancelarCommand.Execute(null);

        Task nuevo = m.NuevoCommand.ExecuteAsync(null);
        var asistente = await banco.VentanaAbiertaAsync<AsistenteDeCompresion>();
        var a = (AsistenteViewModel)asistente.DataContext!;
        banco.Dialogos.Carpetas.Enqueue(datos);
        await a.AnadirCarpetaCommand.ExecuteAsync(null);
        Pulsar(asistente, m.T.Comprimir);
        await nuevo;

        Assert.Equal(m.T.Cancelado, m.MensajeDeEstado);
        Assert.False(m.HayArchivo);
        banco.Ventana.Close();
    }

    [AvaloniaFact]
    public async Task Extrae_en_una_carpeta()
    {
        using var carpeta = new CarpetaTemporal();
        var (banco, _) = await AbiertoAsync(carpeta);
        // Answers the folder picker of Extraer; reading docs/sub/c.md afterwards proves the nested
        // folders are recreated.
        banco.Dialogos.Carpetas.Enqueue(carpeta.En("fuera"));

        await banco.Modelo.ExtraerCommand.ExecuteAsync(null);

        Assert.Equal("c", File.ReadAllText(carpeta.En("fuera", "docs", "sub", "c.md")));
        Assert.Contains(carpeta.En("fuera"), banco.Modelo.MensajeDeEstado);
        banco.Ventana.Close();
    }

    [AvaloniaFact]
    public async Task Prueba_el_archivo()
    {
        using var carpeta = new CarpetaTemporal();
        var (banco, _) = await AbiertoAsync(carpeta);

        await banco.Modelo.ProbarCommand.ExecuteAsync(null);

        // 4 is the number of files in the sample (a.txt, b.txt, c.md, p.bin); Assert.EndsWith
        // takes the suffix first, so the next line checks that Distintivo ends with the status
        // message.
        Assert.Equal(string.Format(banco.Modelo.T.TodoCorrecto, 4), banco.Modelo.MensajeDeEstado);
        Assert.EndsWith(banco.Modelo.MensajeDeEstado, banco.Modelo.Distintivo);
        banco.Ventana.Close();
    }

    [AvaloniaFact]
    public async Task Elimina_la_entrada_elegida()
    {
        using var carpeta = new CarpetaTemporal();
        var (banco, _) = await AbiertoAsync(carpeta);
        var m = banco.Modelo;
        Elegir(m, "a.txt");

        await m.EliminarCommand.ExecuteAsync(null);

        // A literal Spanish text, matching the language Banco sets.
        Assert.Equal("Eliminada(s) 1 entrada(s).", m.MensajeDeEstado);
        Assert.DoesNotContain(m.Entradas, e => e.Nombre == "a.txt");
        banco.Ventana.Close();
    }

    [AvaloniaFact]
    public async Task Ver_abre_una_copia_con_el_sistema()
    {
        using var carpeta = new CarpetaTemporal();
        var (banco, _) = await AbiertoAsync(carpeta);
        Elegir(banco.Modelo, "a.txt");

        await banco.Modelo.VerCommand.ExecuteAsync(null);

        // The viewed entry is extracted to a copy whose path is only recorded by
        // AbrirConElSistema, so the test removes the copy's folder itself.
        string copia = Assert.Single(banco.Dialogos.AbiertosConElSistema);
        Assert.Equal("hola", File.ReadAllText(copia));
        Directory.Delete(Path.GetDirectoryName(copia)!, true);
        banco.Ventana.Close();
    }

    [AvaloniaFact]
    public async Task Repara_un_zip_sin_registro_reconstruyendolo()
    {
        using var carpeta = new CarpetaTemporal();
        var (banco, archivo) = await AbiertoAsync(carpeta);

        // The archive has no recovery record, so the result is a rebuilt datos.reparado.zip beside
        // it, reported in one message.
        await banco.Modelo.RepararCommand.ExecuteAsync(null);

        Assert.True(File.Exists(carpeta.En("datos.reparado.zip")), banco.Modelo.MensajeDeEstado);
        Assert.Single(banco.Dialogos.Mensajes);
        banco.Ventana.Close();
    }

    [AvaloniaFact]
    public async Task Repara_con_el_registro_de_recuperacion()
    {
        using var carpeta = new CarpetaTemporal();
        var (banco, archivo) = await AbiertoAsync(carpeta);
        // Adds a recovery record, then flips every bit of the middle byte: a 1000-byte archive
        // gets byte 500 inverted.
        await Core.Recovery.RegistroDeRecuperacion.CrearAsync(archivo, 10, CancellationToken.None);
        byte[] bytes = File.ReadAllBytes(archivo);
        bytes[bytes.Length / 2] ^= 0xFF;
        File.WriteAllBytes(archivo, bytes);

        await banco.Modelo.RepararCommand.ExecuteAsync(null);

        Assert.Single(banco.Dialogos.Mensajes);
        // Testing the open archive after repair reports all 4 files correct, showing the damage no
        // longer affects it.
        await banco.Modelo.ProbarCommand.ExecuteAsync(null);
        Assert.Equal(string.Format(banco.Modelo.T.TodoCorrecto, 4), banco.Modelo.MensajeDeEstado);
        Assert.EndsWith(banco.Modelo.MensajeDeEstado, banco.Modelo.Distintivo);
        banco.Ventana.Close();
    }

    [AvaloniaFact]
    public async Task Convierte_a_otro_formato()
    {
        using var carpeta = new CarpetaTemporal();
        var (banco, _) = await AbiertoAsync(carpeta);
        // The save dialog's answer picks the target format by its .tar.gz ending; reopening it
        // shows the same root listing.
        banco.Dialogos.Guardados.Enqueue(carpeta.En("convertido.tar.gz"));

        await banco.Modelo.ConvertirCommand.ExecuteAsync(null);

        Assert.True(File.Exists(carpeta.En("convertido.tar.gz")), banco.Modelo.MensajeDeEstado);
        await banco.AbrirAsync(carpeta.En("convertido.tar.gz"));
        Assert.Equal(["docs", "img", "a.txt"], banco.Modelo.Entradas.Select(e => e.Nombre));
        banco.Ventana.Close();
    }

    [AvaloniaFact]
    public async Task Crea_el_autoextraible_desde_el_menu_y_desde_el_asistente()
    {
        using var carpeta = new CarpetaTemporal();
        // Off Windows the executable has no extension: "paquete.zip" gives "paquete", away from "datos".
        var (banco, archivo) = await AbiertoAsync(carpeta, "paquete.zip");
        var m = banco.Modelo;
        string plataforma = Core.Sfx.LocalizadorDeStub.PlataformaActual;
        // Strips ".zip" and appends the platform's executable extension: paquete.zip gives paquete
        // plus that extension.
        string esperado = Path.ChangeExtension(archivo, null) + Core.Sfx.LocalizadorDeStub.ExtensionDelEjecutable(plataforma);

        await m.AutoextraibleCommand.ExecuteAsync(null);
        // When no extractor exists for this platform, the test only checks the explanatory message
        // and stops.
        if (Core.Sfx.LocalizadorDeStub.Buscar(plataforma) is null)
        {
            // No extractor published for this machine: the window says so instead of failing.
            Assert.Equal(m.T.FaltaElExtractor, Assert.Single(banco.Dialogos.Mensajes).Titulo);
            banco.Ventana.Close();
            return;
        }
        Assert.True(File.Exists(esperado), m.MensajeDeEstado);
        File.Delete(esperado);

        Task nuevo = m.NuevoCommand.ExecuteAsync(null);
        var asistente = await banco.VentanaAbiertaAsync<AsistenteDeCompresion>();
        var a = (AsistenteViewModel)asistente.DataContext!;
        banco.Dialogos.Carpetas.Enqueue(Path.Combine(carpeta.Ruta, "datos", "docs"));
        await a.AnadirCarpetaCommand.ExecuteAsync(null);
        // The output path is set directly, so no save dialog answer is queued.
        a.RutaDeSalida = carpeta.En("caja.zip");
        a.CrearAutoextraible = true;
        a.TituloDelSfx = "Prueba";
        Pulsar(asistente, m.T.Comprimir);
        await nuevo;
        // As above, caja.zip yields caja plus the platform's executable extension.
        Assert.True(File.Exists(carpeta.En("caja") + Core.Sfx.LocalizadorDeStub.ExtensionDelEjecutable(plataforma)), m.MensajeDeEstado);
        banco.Ventana.Close();
    }

    [AvaloniaFact]
    public async Task Acerca_de_busca_actualizaciones_en_el_servidor_de_prueba_y_copia_la_informacion()
    {
        using var carpeta = new CarpetaTemporal();
        // The version file the python script will serve.
        string json = carpeta.Escribir("version.json",
            """{"version":"99.0.0","publicada":"2030-01-02","ficha":"https://127.0.0.1/ficha","novedades":{"en":["Nueva"],"es":["Nueva"]},"paquetes":[]}""");
        using var servidor = ServidorDeVersiones.Arrancar(json);
        // Points the app's update check at the local server; reset in finally so later tests do
        // not inherit it.
        Environment.SetEnvironmentVariable("DRAVORIO_ACTUALIZACIONES", servidor.Direccion);
        var ventana = new VentanaPrincipal();
        ventana.Show();
        var textos = IdiomasDeDravoRio.TextosDe(IdiomasDeDravoRio.Buscar("es"));
        try
        {
            // MostrarAsync only completes when the dialog closes, so its task is awaited after
            // pressing the close button.
            Task acerca = VentanaAcercaDe.MostrarAsync(ventana, textos);
            var dialogo = ventana.OwnedWindows.OfType<VentanaAcercaDe>().Single();
            var modelo = (AcercaDeViewModel)dialogo.DataContext!;

            await modelo.BuscarActualizacionesCommand.ExecuteAsync(null);
            Assert.Contains("99.0.0", modelo.EstadoDeActualizaciones);
            Assert.True(modelo.HayFicha);
            Assert.Equal(["Nueva"], modelo.Novedades);

            modelo.CopiarInformacionCommand.Execute(null);
            // The copied information is read back from the dialog's clipboard and must name
            // Avalonia.
            Assert.Contains("Avalonia", await dialogo.Clipboard!.TryGetTextAsync());

            // The stand-in gone: the check says why it could not tell.
            servidor.Dispose();
            // The killed process no longer answers, so the same check now fails to connect and
            // clears HayFicha.
            await modelo.BuscarActualizacionesCommand.ExecuteAsync(null);
            Assert.False(modelo.HayFicha);
            Assert.Contains("no se pudo conectar", modelo.EstadoDeActualizaciones);

            Pulsar(dialogo, textos.AcercaCerrar);
            await acerca;
        }
        finally
        {
            Environment.SetEnvironmentVariable("DRAVORIO_ACTUALIZACIONES", null);
            ventana.Close();
        }
    }
}

/// <summary>El servidor de versiones de stubs/, arrancado con python3 en un puerto libre.</summary>
public sealed class ServidorDeVersiones : IDisposable
{
    /// <summary>
    /// The python3 child process that serves the file; killed in Dispose.
    /// </summary>
    private readonly System.Diagnostics.Process _proceso;

    private ServidorDeVersiones(System.Diagnostics.Process proceso, string direccion)
    {
        _proceso = proceso;
        Direccion = direccion;
    }

    public string Direccion { get; }

    /// <summary>
    /// Port 0 lets the script pick a free port; the address is the first word of its first stdout
    /// line, and if the script ends before printing, ReadLine returns null and its stderr becomes
    /// the exception message.
    /// </summary>
    public static ServidorDeVersiones Arrancar(string archivo)
    {
        string script = Path.Combine(RaizDelRepositorio(), "stubs", "servidor-de-versiones", "servidor.py");
        var inicio = new System.Diagnostics.ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { script, "--puerto", "0", "--archivo", archivo }) inicio.ArgumentList.Add(a);
        var proceso = System.Diagnostics.Process.Start(inicio)!;
        // The first line is "<address> -> <file>".
        string linea = proceso.StandardOutput.ReadLine() ?? throw new InvalidOperationException(proceso.StandardError.ReadToEnd());
        return new ServidorDeVersiones(proceso, linea.Split(' ')[0]);
    }

    /// <summary>
    /// Walks up from the test binaries' folder until one holds DravoRio.sln, throwing once it runs
    /// out of parents.
    /// </summary>
    private static string RaizDelRepositorio()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "DravoRio.sln"))) return d.FullName;
        throw new DirectoryNotFoundException("DravoRio.sln");
    }

    /// <summary>
    /// Makes Dispose run once: the About test disposes the server itself and then again through
    /// using.
    /// </summary>
    private bool _parado;

    public void Dispose()
    {
        if (_parado) return;
        _parado = true;
        _proceso.Kill();
        _proceso.WaitForExit();
        _proceso.Dispose();
    }
}
