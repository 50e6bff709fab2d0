using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using DravoRio.App.Idiomas;
using DravoRio.App.Servicios;
using DravoRio.App.VistaModelos;
using Avalonia.Controls;
using DravoRio.App.Vistas;

[assembly: AvaloniaTestApplication(typeof(DravoRio.App.Tests.AplicacionDePrueba))]

namespace DravoRio.App.Tests;

/// <summary>La aplicación real (App.axaml, paletas, estilos) sobre la plataforma sin pantalla.</summary>
public static class AplicacionDePrueba
{
    /// <summary>
    /// La vida de escritorio de la aplicación: una prueba de arranque pone sus argumentos y vuelve a
    /// llamar a <see cref="Application.OnFrameworkInitializationCompleted"/>.
    /// </summary>
    public static ClassicDesktopStyleApplicationLifetime Vida { get; } = new();

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<AppConVida>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
}

/// <summary>La App real con la vida de escritorio de las pruebas, puesta antes de que se registre.</summary>
public sealed class AppConVida : App
{
    public override void RegisterServices()
    {
        ApplicationLifetime = AplicacionDePrueba.Vida;
        base.RegisterServices();
    }
}

/// <summary>
/// Diálogos con respuestas preparadas: lo que el usuario elegiría en cada selector, y registro de
/// los mensajes y de lo abierto con el sistema.
/// </summary>
public sealed class DialogosDePrueba : IServicioDeDialogos
{
    public Queue<string?> Archivos { get; } = new();
    public Queue<IReadOnlyList<string>> Varios { get; } = new();
    public Queue<string?> Carpetas { get; } = new();
    public Queue<string?> Guardados { get; } = new();
    public Queue<string?> Contrasenas { get; } = new();
    public bool Confirmar { get; set; } = true;
    public List<(string Titulo, string Mensaje)> Mensajes { get; } = [];
    public List<string> AbiertosConElSistema { get; } = [];
    public int ContrasenasPedidas { get; private set; }

    public void UsarTextos(Textos textos) { }
    public Task<string?> AbrirArchivoAsync(string titulo, IReadOnlyList<FiltroDeArchivos> filtros) => Task.FromResult(Archivos.Dequeue());
    public Task<IReadOnlyList<string>> AbrirVariosAsync(string titulo, IReadOnlyList<FiltroDeArchivos> filtros) => Task.FromResult(Varios.Dequeue());
    public Task<string?> ElegirCarpetaAsync(string titulo) => Task.FromResult(Carpetas.Dequeue());
    public Task<string?> GuardarComoAsync(string titulo, string nombreSugerido, IReadOnlyList<FiltroDeArchivos> filtros) => Task.FromResult(Guardados.Dequeue());
    public Task MostrarMensajeAsync(string titulo, string mensaje) { Mensajes.Add((titulo, mensaje)); return Task.CompletedTask; }
    public Task<bool> ConfirmarAsync(string titulo, string pregunta) => Task.FromResult(Confirmar);
    public Task<string?> PedirContrasenaAsync(string titulo)
    {
        ContrasenasPedidas++;
        return Task.FromResult(Contrasenas.Count > 0 ? Contrasenas.Dequeue() : null);
    }
    public Task MostrarAcercaDeAsync() => Task.CompletedTask;
    public void AbrirConElSistema(string ruta) => AbiertosConElSistema.Add(ruta);
}

/// <summary>Las ventanas reales de la principal, anotando cada progreso que se abre.</summary>
public sealed class VentanasDePrueba(ServicioDeVentanas reales) : IServicioDeVentanas
{
    public List<ProgresoViewModel> Progresos { get; } = [];
    /// <summary>Lo que hace la prueba nada más abrirse la ventana de progreso.</summary>
    public Action<ProgresoViewModel>? AlAbrirProgreso { get; set; }
    public Task<AsistenteViewModel?> PedirOpcionesAsync(AsistenteViewModel inicial) => reales.PedirOpcionesAsync(inicial);
    public void AbrirProgreso(ProgresoViewModel progreso)
    {
        Progresos.Add(progreso);
        reales.AbrirProgreso(progreso);
        AlAbrirProgreso?.Invoke(progreso);
    }
    public void CerrarProgreso() => reales.CerrarProgreso();
}

/// <summary>La ventana principal como la arma App, con diálogos preparados, ya mostrada.</summary>
public sealed class Banco
{
    public Banco()
    {
        Ventana = new VentanaPrincipal();
        Ventanas = new VentanasDePrueba(new ServicioDeVentanas(Ventana));
        Modelo = new VentanaPrincipalViewModel(new ServicioDeArchivos(), Dialogos, Ventanas)
        {
            Idioma = IdiomasDeDravoRio.Buscar("es"),
        };
        Ventana.DataContext = Modelo;
        Ventana.Show();
    }

    public VentanaPrincipal Ventana { get; }
    public VentanaPrincipalViewModel Modelo { get; }
    public DialogosDePrueba Dialogos { get; } = new();
    public VentanasDePrueba Ventanas { get; }

    /// <summary>Abre el archivo con la orden Abrir, como desde el menú.</summary>
    public async Task AbrirAsync(string ruta)
    {
        Dialogos.Archivos.Enqueue(ruta);
        await Modelo.AbrirCommand.ExecuteAsync(null);
    }

    /// <summary>La ventana de tipo <typeparamref name="T"/> que la principal tiene abierta encima.</summary>
    public async Task<T> VentanaAbiertaAsync<T>() where T : Window
    {
        await VentanaPrincipalTests.Esperar(() => Ventana.OwnedWindows.OfType<T>().Any());
        return Ventana.OwnedWindows.OfType<T>().Last();
    }
}

/// <summary>Archivos de prueba hechos con las herramientas del sistema (7zz, tar).</summary>
public static class Muestras
{
    /// <summary>a.txt, docs/b.txt (grande), docs/sub/c.md e img/p.bin en una carpeta "datos".</summary>
    public static string Datos(DravoRio.Tests.CarpetaTemporal carpeta)
    {
        carpeta.Escribir("datos/a.txt", "hola");
        carpeta.Escribir("datos/docs/b.txt", string.Join('\n', Enumerable.Range(0, 3000)));
        carpeta.Escribir("datos/docs/sub/c.md", "c");
        Directory.CreateDirectory(carpeta.En("datos", "img"));
        File.WriteAllBytes(carpeta.En("datos", "img", "p.bin"), Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
        return carpeta.En("datos");
    }

    /// <summary>Comprime el contenido de <paramref name="datos"/> en <paramref name="destino"/>.</summary>
    public static string Crear(string datos, string destino, params string[] opciones)
    {
        if (destino.EndsWith(".tar.gz", StringComparison.Ordinal))
            Ejecutar("tar", datos, "czf", destino, ".");
        else
            Ejecutar("7zz", datos, ["a", "-bd", .. opciones, destino, "."]);
        return destino;
    }

    public static void Ejecutar(string programa, string carpeta, params string[] argumentos)
    {
        var inicio = new System.Diagnostics.ProcessStartInfo(programa) { WorkingDirectory = carpeta, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in argumentos) inicio.ArgumentList.Add(a);
        using var proceso = System.Diagnostics.Process.Start(inicio)!;
        string salida = proceso.StandardOutput.ReadToEnd() + proceso.StandardError.ReadToEnd();
        proceso.WaitForExit();
        if (proceso.ExitCode != 0) throw new InvalidOperationException($"{programa}: {salida}");
    }
}
