/*
 * Tests the main window's start-up, archive opening and navigation on the headless platform.
 * Arrancar reuses the shared desktop lifetime from AplicacionDePrueba: it sets the command-line
 * arguments and runs the framework initialization again, so the app builds a fresh main window
 * from them. The other tests work through Banco and feed input the way the interface does: running
 * a button's bound command, clicking menu items after opening their parent menus, and sending
 * drag-and-drop events to the window. Esperar polls conditions that asynchronous work, such as
 * opening an archive, makes true later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DravoRio.App.VistaModelos;
using DravoRio.App.Vistas;
using DravoRio.Tests;

namespace DravoRio.App.Tests;

/// <summary>Arranque, apertura y navegación de la ventana principal (issue 10).</summary>
public class VentanaPrincipalTests
{
    /// <summary>Espera, dando vueltas al despachador, a que se cumpla la condición.</summary>
    internal static async Task Esperar(Func<bool> condicion)
    {
        // At most 500 checks 10 ms apart, about five seconds; the final assertion fails the test
        // if the condition never held.
        for (int i = 0; i < 500 && !condicion(); i++)
            await Task.Delay(10);
        Assert.True(condicion());
    }

    private static VentanaPrincipal Arrancar(params string[] argumentos)
    {
        var vida = AplicacionDePrueba.Vida;
        // Arguments must be in place before the initialization runs, since that is where the app
        // reads them.
        vida.Args = argumentos;
        Application.Current!.OnFrameworkInitializationCompleted();
        // Confirms the app kept the test lifetime, so MainWindow is the window just built.
        Assert.Same(vida, Application.Current.ApplicationLifetime);
        var ventana = (VentanaPrincipal)vida.MainWindow!;
        ventana.Show();
        return ventana;
    }

    [AvaloniaFact]
    public async Task Arranca_con_tema_idioma_y_archivo_de_los_argumentos()
    {
        using var carpeta = new CarpetaTemporal();
        string zip = Muestras.Crear(Muestras.Datos(carpeta), carpeta.En("datos.zip"));

        // The bare path is opened asynchronously, hence the wait for HayArchivo before the title
        // is checked.
        var ventana = Arrancar("--tema", "claro", "--idioma", "en", zip);
        var modelo = (VentanaPrincipalViewModel)ventana.DataContext!;
        Assert.Equal("Claro", modelo.Tema.Clave);
        Assert.Equal(ThemeVariant.Light, Application.Current!.RequestedThemeVariant);
        Assert.Equal("en", modelo.Idioma.Clave);
        await Esperar(() => modelo.HayArchivo);
        Assert.Equal("datos.zip - DravoRio", ventana.Title);
        ventana.Close();

        // An unknown theme is ignored: the default (Oscuro) stays.
        ventana = Arrancar("--tema", "Purpura");
        Assert.Equal("Oscuro", ((VentanaPrincipalViewModel)ventana.DataContext!).Tema.Clave);
        Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
        ventana.Close();
    }

    [AvaloniaTheory]
    [InlineData(".zip")]
    [InlineData(".7z")]
    [InlineData(".tar.gz")]
    public async Task Abre_y_recorre_el_archivo(string extension)
    {
        using var carpeta = new CarpetaTemporal();
        // Runs once per format; the .tar.gz case is packed with tar, the others with 7zz.
        string archivo = Muestras.Crear(Muestras.Datos(carpeta), carpeta.En("datos" + extension));
        var banco = new Banco();
        var m = banco.Modelo;

        await banco.AbrirAsync(archivo);

        // Root: folders first (docs, img), then a.txt; the list shows them through the row template.
        Assert.Equal(["docs", "img", "a.txt"], m.Entradas.Select(e => e.Nombre));
        var lista = banco.Ventana.FindControl<ListBox>("ListaDeEntradas")!;
        // Running pending jobs and a layout pass creates the list's row containers; row 2 must
        // then show a.txt through its template.
        Dispatcher.UIThread.RunJobs();
        banco.Ventana.UpdateLayout();
        Assert.Equal("a.txt", lista.ContainerFromIndex(2)!.GetVisualDescendants().OfType<TextBlock>().First().Text);
        Assert.Equal(["docs", "img"], m.Raiz.Hijos.Select(h => h.Nombre));
        Assert.Contains("4", m.Recuento);

        // Into docs (double-click on a folder row), breadcrumbs, then Up.
        m.EntradaSeleccionada = m.Entradas[0];
        m.Entrar(m.EntradaSeleccionada);
        Assert.Equal("docs", m.CarpetaSeleccionada!.Ruta);
        Assert.Equal(["sub", "b.txt"], m.Entradas.Select(e => e.Nombre));
        Assert.True(m.Migas[^1].EsUltima);
        Assert.True(m.SubirCommand.CanExecute(null));
        m.SubirCommand.Execute(null);
        Assert.Equal(string.Empty, m.CarpetaSeleccionada!.Ruta);

        // Every column header sorts; the same header again flips the direction (folders stay first).
        var encabezados = banco.Ventana.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("encabezadoPulsable")).ToList();
        // Six sortable headers; pressing each sets ColumnaDeOrden to that header's parameter.
        Assert.Equal(6, encabezados.Count);
        foreach (var encabezado in encabezados)
        {
            Pulsar(encabezado);
            Assert.Equal(encabezado.CommandParameter, m.ColumnaDeOrden);
        }
        Pulsar(encabezados[1]);
        // The dot matches every file name, so all four files from every folder are listed under
        // the second header's order.
        m.Filtro = ".";
        Assert.Equal(["c.md", "a.txt", "p.bin", "b.txt"], m.Entradas.Select(e => e.Nombre));
        // A second press on the same header flips to descending, putting b.txt first.
        Pulsar(encabezados[1]);
        Assert.False(m.OrdenAscendente);
        Assert.Equal("b.txt", m.Entradas[0].Nombre);

        // The filter searches the whole archive.
        m.Filtro = ".md";
        Assert.Equal(["c.md"], m.Entradas.Select(e => e.Nombre));
        m.Filtro = string.Empty;

        // Multi-select summary through the list's own handler.
        m.IrACarpetaCommand.Execute(m.Raiz);
        // Adding to SelectedItems fires the list's own selection handler, which writes the
        // one-item summary.
        lista.SelectedItems!.Add(m.Entradas[2]);
        Assert.StartsWith("1", m.Seleccion);

        // Information, favourites, theme and language.
        await m.MostrarInformacionCommand.ExecuteAsync(null);
        // The information dialog lands in the recorded messages and must include the archive path.
        Assert.Contains(archivo, banco.Dialogos.Mensajes[^1].Mensaje);
        m.AnadirAFavoritosCommand.Execute(null);
        Assert.Single(m.Favoritos);
        // Moves into docs first, so choosing favourite 0 (the root added just above) has somewhere
        // to go back to.
        m.IrACarpetaCommand.Execute(m.Raiz.Hijos[0]);
        Elegir(banco.Ventana, "ElementoFavoritos", 0);
        await Esperar(() => m.CarpetaSeleccionada?.Ruta == string.Empty); // reopened
        Elegir(banco.Ventana, "ElementoTema", 4);
        Assert.Equal("Bosque", m.Tema.Clave);
        // Language item 1 turns the folders label into FOLDERS.
        Elegir(banco.Ventana, "ElementoIdioma", 1);
        Assert.Equal("FOLDERS", m.T.RotuloCarpetas);
        banco.Ventana.Close();
    }

    /// <summary>Lo que hace el botón al pulsarlo: su orden con su parámetro, tal como los enlaza la ventana.</summary>
    private static void Pulsar(Button boton) => boton.Command!.Execute(boton.CommandParameter);

    /// <summary>Abre el menú <paramref name="nombre"/> y pulsa su elemento <paramref name="indice"/>.</summary>
    private static void Elegir(Window ventana, string nombre, int indice)
    {
        // The submenu's parent is opened first and the jobs run so ContainerFromIndex finds a
        // realized item to click.
        var menu = ventana.FindControl<MenuItem>(nombre)!;
        (menu.Parent as MenuItem)?.Open();
        menu.Open();
        Dispatcher.UIThread.RunJobs();
        var elemento = (MenuItem)menu.ContainerFromIndex(indice)!;
        elemento.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        menu.Close();
        (menu.Parent as MenuItem)?.Close();
    }

    [AvaloniaFact]
    public async Task Soltar_un_archivo_encima_lo_abre()
    {
        using var carpeta = new CarpetaTemporal();
        string archivo = Muestras.Crear(Muestras.Datos(carpeta), carpeta.En("soltado.zip"));
        var banco = new Banco();
        var fichero = await banco.Ventana.StorageProvider.TryGetFileFromPathAsync(archivo);
        Assert.NotNull(fichero);
        var datos = new DataTransfer();
        datos.Add(DataTransferItem.CreateFile(fichero));
        var zona = banco.Ventana.FindControl<Border>("ZonaDeSoltar")!;
        // A point 20 px inside the drop zone, turned into window coordinates, so the events reach
        // that border.
        var punto = zona.TranslatePoint(new Point(20, 20), banco.Ventana)!.Value;

        banco.Ventana.DragDrop(punto, RawDragEventType.DragEnter, datos, DragDropEffects.Copy, RawInputModifiers.None);
        banco.Ventana.DragDrop(punto, RawDragEventType.DragOver, datos, DragDropEffects.Copy, RawInputModifiers.None);
        // The zone carries "activa" while a drag hovers over it and loses it on drop.
        Assert.Contains("activa", zona.Classes);
        banco.Ventana.DragDrop(punto, RawDragEventType.Drop, datos, DragDropEffects.Copy, RawInputModifiers.None);

        Assert.DoesNotContain("activa", zona.Classes);
        await Esperar(() => banco.Modelo.HayArchivo);
        Assert.Equal(archivo, banco.Modelo.RutaDelArchivo);
        banco.Ventana.Close();
    }

    [AvaloniaFact]
    public async Task Una_contrasena_equivocada_se_vuelve_a_pedir()
    {
        using var carpeta = new CarpetaTemporal();
        // The zip's entries are encrypted with AES-256 under the password "buena".
        string archivo = Muestras.Crear(Muestras.Datos(carpeta), carpeta.En("secreto.zip"), "-tzip", "-mem=AES256", "-pbuena");
        var banco = new Banco();
        var m = banco.Modelo;
        await banco.AbrirAsync(archivo);
        Assert.True(m.Informacion!.TieneEntradasCifradas);

        // Password... with a wrong one: the archive is read again with it.
        banco.Dialogos.Contrasenas.Enqueue("mala");
        await m.PedirContrasenaCommand.ExecuteAsync(null);
        Assert.Equal("mala", m.Contrasena);
        // A wrong password still lists the 3 root entries, as the zip's names are readable without
        // it.
        Assert.Equal(3, m.Entradas.Count);

        // Extracting with it fails, the window asks again and extracts with the right one, which
        // is kept for next time.
        banco.Dialogos.Carpetas.Enqueue(carpeta.En("fuera1"));
        banco.Dialogos.Contrasenas.Enqueue("buena");
        await m.ExtraerCommand.ExecuteAsync(null);
        // Two requests: one from PedirContrasena and one when extraction failed with the wrong
        // password.
        Assert.Equal(2, banco.Dialogos.ContrasenasPedidas);
        Assert.Equal("buena", m.Contrasena);
        Assert.Equal("hola", File.ReadAllText(carpeta.En("fuera1", "a.txt")));
        banco.Dialogos.Carpetas.Enqueue(carpeta.En("fuera2"));
        // This extraction queues no password: it runs with the one kept from the retry.
        await m.ExtraerCommand.ExecuteAsync(null);
        Assert.Equal("hola", File.ReadAllText(carpeta.En("fuera2", "a.txt")));
        banco.Ventana.Close();
    }

    [AvaloniaFact]
    public async Task Un_7z_con_nombres_cifrados_se_abre_tras_pedir_la_contrasena()
    {
        using var carpeta = new CarpetaTemporal();
        // Encrypted headers hide even the names, so listing needs the password.
        string archivo = Muestras.Crear(Muestras.Datos(carpeta), carpeta.En("nombres.7z"), "-pbuena", "-mhe=on");
        var banco = new Banco();

        // No password: it is asked once, and a wrong one is not asked again.
        banco.Dialogos.Contrasenas.Enqueue("mala");
        banco.Dialogos.Contrasenas.Enqueue("buena");
        await banco.AbrirAsync(archivo);
        // "mala" was taken and refused without a second prompt, leaving "buena" queued for the
        // next open.
        Assert.Equal(1, banco.Dialogos.ContrasenasPedidas);
        Assert.Null(banco.Modelo.RutaDelArchivo);
        Assert.Equal(banco.Modelo.T.ContrasenaIncorrecta, banco.Modelo.MensajeDeEstado);

        // Opening it again asks again, and the right one lists it.
        await banco.AbrirAsync(archivo);
        Assert.Equal(2, banco.Dialogos.ContrasenasPedidas);
        Assert.Equal(archivo, banco.Modelo.RutaDelArchivo);
        Assert.Equal(["docs", "img", "a.txt"], banco.Modelo.Entradas.Select(e => e.Nombre));
        banco.Ventana.Close();
    }
}
