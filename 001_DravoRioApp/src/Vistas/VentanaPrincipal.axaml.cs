using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using DravoRio.App.Servicios;
using DravoRio.App.VistaModelos;

namespace DravoRio.App.Vistas;

/// <summary>
/// Ventana principal: muestra la lista de entradas, sincroniza la selección
/// con el modelo, abre carpetas o ficheros y admite soltar un archivo encima.
/// </summary>
public partial class VentanaPrincipal : Window
{
    private const double MargenDelMarco = 64;

    public VentanaPrincipal()
    {
        InitializeComponent();
        AddHandler(DragDrop.DragOverEvent, AlArrastrarPorEncima, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, AlSalirElArrastre, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, AlSoltar, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Si la ventana no cabe en el área útil de la pantalla (menos un margen),
    /// se abre maximizada.
    /// </summary>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        Screen? pantalla = Screens.ScreenFromWindow(this);
        if (pantalla is null)
            return;
        // A scaling of zero or less would give an infinite or negative working area, so it falls
        // back to 1. WorkingArea is in physical pixels and Width/Height in device-independent
        // units, hence the division: 1920 px at scaling 1.5 gives 1280 units.
        double escala = pantalla.Scaling <= 0 ? 1 : pantalla.Scaling;
        double anchoUtil = pantalla.WorkingArea.Width / escala;
        double altoUtil = pantalla.WorkingArea.Height / escala;
        // With the 64-unit margin, a 1280-unit-wide working area maximizes any window wider than
        // 1216.
        if (Width > anchoUtil - MargenDelMarco
            || Height > altoUtil - MargenDelMarco)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private VentanaPrincipalViewModel? Modelo => DataContext as VentanaPrincipalViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (Modelo is { } modelo)
        {
            // The handler captures this model and is never detached, so a model set more than once
            // keeps reapplying its theme.
            modelo.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(VentanaPrincipalViewModel.Tema))
                    TemasDeDravoRio.Aplicar(modelo.Tema);
            };
            // Applied once here as well, because PropertyChanged only fires on later changes to
            // Tema.
            TemasDeDravoRio.Aplicar(modelo.Tema);
        }
    }

    private void AlSalir(object? remitente, RoutedEventArgs e) => Close();

    /// <summary>
    /// Enfoca el campo de búsqueda.
    /// </summary>
    private void AlBuscar(object? remitente, RoutedEventArgs e)
    {
        this.FindControl<TextBox>("CajaDeBusqueda")?.Focus();
    }

    private void AlCambiarLaSeleccion(object? remitente, SelectionChangedEventArgs e)
    {
        if (Modelo is not { } modelo || remitente is not ListBox lista)
            return;

        // The model's list is rebuilt from scratch on every change, so it always mirrors the
        // ListBox, and items that are not EntradaViewModel are skipped.
        modelo.Seleccionadas.Clear();
        foreach (object? marcada in lista.SelectedItems ?? Array.Empty<object?>())
        {
            if (marcada is EntradaViewModel entrada)
                modelo.Seleccionadas.Add(entrada);
        }

        modelo.SeleccionCambiada();
    }

    /// <summary>
    /// Lo que hace el "doble clic" sobre una fila: entrar, si es carpeta, o
    /// ver el fichero.
    /// </summary>
    private void AlAbrirEntrada(object? remitente, TappedEventArgs e)
    {
        // Acts on the model's selected entry, not on the tapped element, so a tap with nothing
        // selected does nothing.
        if (Modelo is not { } modelo || modelo.EntradaSeleccionada is not { } ofrecida)
            return;

        if (ofrecida.EsDirectorio)
            modelo.Entrar(ofrecida);
        else if (modelo.VerCommand.CanExecute(null))
            modelo.VerCommand.Execute(null);
    }

    /// <summary>
    /// Acepta el arrastre sólo si trae ficheros y marca la zona de soltar.
    /// </summary>
    private void AlArrastrarPorEncima(object? remitente, DragEventArgs e)
    {
        bool aceptable = e.DataTransfer?.Contains(DataFormat.File) is true;
        e.DragEffects = aceptable ? DragDropEffects.Copy : DragDropEffects.None;
        if (this.FindControl<Border>("ZonaDeSoltar") is { } cuadro)
            cuadro.Classes.Set("activa", aceptable);
    }

    private void AlSalirElArrastre(object? remitente, RoutedEventArgs e)
    {
        if (this.FindControl<Border>("ZonaDeSoltar") is { } cuadro)
            cuadro.Classes.Set("activa", false);
    }

    private async void AlSoltar(object? remitente, DragEventArgs e)
    {
        // The highlight is cleared before any early return, so a rejected drop does not leave the
        // zone marked.
        if (this.FindControl<Border>("ZonaDeSoltar") is { } cuadro)
            cuadro.Classes.Set("activa", false);
        if (Modelo is not { } modelo)
            return;
        if (e.DataTransfer?.TryGetFiles() is not { } items)
            return;

        // Only the first dropped item with a local path to an existing file is loaded; folders,
        // remote items and any further files are ignored.
        string? ruta = items
            .Select(f => f.TryGetLocalPath())
            .FirstOrDefault(r => !string.IsNullOrEmpty(r) && File.Exists(r));
        if (ruta is null)
            return;

        // ConfigureAwait(true) resumes on the UI thread after loading.
        await modelo.CargarAsync(ruta).ConfigureAwait(true);
    }
}
