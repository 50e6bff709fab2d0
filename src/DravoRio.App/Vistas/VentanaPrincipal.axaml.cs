using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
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
        UsarLasPlantillas();
        AddHandler(DragDrop.DragOverEvent, AlArrastrarPorEncima, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, AlSalirElArrastre, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, AlSoltar, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Pone en los controles de la ventana las plantillas y los iconos que se construyen en C#:
    /// migas, carpetas del árbol, filas de entradas, detalles del archivo e iconos del menú.
    /// </summary>
    private void UsarLasPlantillas()
    {
        if (this.FindControl<ItemsControl>("BarraDeMigas") is { } migas)
        {
            migas.ItemsPanel = PanelMigas;
            migas.ItemTemplate = PlantillaMiga;
        }
        // The tree needs the children selector on top of the folder row template.
        if (this.FindControl<TreeView>("ArbolDeCarpetas") is { } arbol)
            arbol.ItemTemplate = new FuncTreeDataTemplate<NodoDeCarpeta>((nodo, _) => PlantillaCarpeta.Build(nodo)!, nodo => nodo.Hijos);
        if (this.FindControl<ListBox>("ListaDeEntradas") is { } entradas)
            entradas.ItemTemplate = new FuncDataTemplate<EntradaViewModel>((_, _) => ConstruirFilaDeItem());
        if (this.FindControl<ItemsControl>("ListaDeDetalles") is { } detalles)
            detalles.ItemTemplate = PlantillaTextoSecundario;
        if (this.FindControl<MenuItem>("ElementoIdioma") is { } idioma)
            idioma.Icon = CrearIconoIdioma();
        if (this.FindControl<MenuItem>("ElementoTema") is { } tema)
            tema.Icon = CrearIconoTema();
        if (this.FindControl<MenuItem>("ElementoAcercaDe") is { } acercaDe)
            acercaDe.Icon = CrearIconoAplicacion();
    }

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

    // ── Iconos del menú: fondo tomado de recursos dinámicos del tema ──
    private static Control CrearIconoDeMenu(string recurso)
    {
        var icono = new Border();
        icono.Classes.Add("iconoDeMenu");
        // GetResourceObservable re-reads the resource whenever it changes, so the icon follows a
        // theme switch without rebuilding the menu; a one-off lookup would keep the old brush.
        icono.Bind(Border.BackgroundProperty, icono.GetResourceObservable(recurso));
        return icono;
    }

    private static Control CrearIconoAplicacion() => CrearIconoDeMenu("IconoAplicacion");

    private static Control CrearIconoIdioma() => CrearIconoDeMenu("IconoIdioma");

    private static Control CrearIconoTema() => CrearIconoDeMenu("IconoTema");

    // ── Migas de pan: panel horizontal ──
    private static readonly FuncTemplate<Panel?> PanelMigas =
        new(() => new StackPanel { Orientation = Orientation.Horizontal });

    // ── Migas de pan: botón de navegación y separador "/" ──
    private static readonly FuncDataTemplate<object> PlantillaMiga = new((_, _) =>
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        var boton = new Button();
        boton.Classes.Add("miga");
        boton.Bind(ContentControl.ContentProperty, new Binding("Nombre"));
        // The crumb's DataContext is the crumb item, so the command is found on the enclosing
        // Window's DataContext; it only resolves once the button sits inside a Window.
        boton.Bind(Button.CommandProperty, new Binding("DataContext.IrACarpetaCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // The crumb's Nodo goes to the command as its parameter, so every button shares one
        // command.
        boton.Bind(Button.CommandParameterProperty, new Binding("Nodo"));
        panel.Children.Add(boton);

        var separador = new TextBlock
        {
            Text              = "/",
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(4, 0, 4, 0)
        };
        separador.Classes.Add("secundario");
        // The "/" shows after every crumb except the one flagged EsUltima, so the bar never ends
        // with a trailing separator.
        separador.Bind(Visual.IsVisibleProperty, new Binding("!EsUltima"));
        panel.Children.Add(separador);

        return panel;
    });

    // ── Fila de carpeta: icono y nombre ──
    private static readonly FuncDataTemplate<object> PlantillaCarpeta = new((_, _) =>
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };

        var icono = new Border();
        icono.Classes.Add("iconoDeFila");
        // The folder icon is resolved per row from the theme, like the menu icons, so it changes
        // with the theme.
        icono.Bind(Border.BackgroundProperty, icono.GetResourceObservable("IconoCarpeta"));
        panel.Children.Add(icono);

        var nombre = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        panel.Children.Add(nombre);

        return panel;
    });

    // ── Texto secundario con ajuste de línea ──
    private static readonly FuncDataTemplate<object> PlantillaTextoSecundario = new((_, _) =>
    {
        var texto = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // An empty binding path shows the item itself, so the items are expected to be displayable
        // text.
        texto.Bind(TextBlock.TextProperty, new Binding());
        texto.Classes.Add("secundario");
        return texto;
    });

    /// <summary>
    /// Construye una fila de la tabla de elementos: icono del tipo y nombre, tamaño, tamaño comprimido,
    /// proporción de compresión, fechas e iconos relevantes.
    /// </summary>
    private Control ConstruirFilaDeItem()
    {
        var fila = new Grid();
        // Column 0 takes the remaining width after the six fixed columns, which add up to 530 px;
        // on a 900 px row the name area gets 370 px. The indices used below depend on this order.
        fila.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(96.0, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(104.0, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(66.0, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(124.0, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(96.0, GridUnitType.Pixel)),
            new ColumnDefinition(new GridLength(44.0, GridUnitType.Pixel))
        };

        var cabecera = new StackPanel();
        fila.Children.Add(cabecera);
        Grid.SetColumn(cabecera, 0);
        cabecera.Orientation = Orientation.Horizontal;
        cabecera.Spacing = 8.0;

        var icono = new Border();
        cabecera.Children.Add(icono);
        icono.Classes.Add("iconoDeFila");
        // If no "IconoDeTipo" resource is found, the cast gives null and the binding passes the
        // raw Icono value without conversion.
        icono.Bind(Border.BackgroundProperty, new Binding("Icono")
        {
            Converter = this.FindResource("IconoDeTipo") as IValueConverter
        });

        var nombre = new TextBlock();
        cabecera.Children.Add(nombre);
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        // The character ellipsis shortens long names inside the star column instead of
        // pushing into the size column.
        nombre.TextTrimming = TextTrimming.CharacterEllipsis;
        // The dynamic resource binding means the colour follows theme changes while the window
        // stays open.
        nombre.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DravonixTexto"));
        nombre.Bind(ToolTip.TipProperty, new Binding("Ruta"));

        // Each column number here must match a definition above; a value of 7 or more lands in the
        // last column.
        AgregarColumnaNumerica(fila, 1, "Tamano");
        AgregarColumnaNumerica(fila, 2, "TamanoComprimido");
        AgregarColumnaNumerica(fila, 3, "Ratio");
        AgregarColumnaNumerica(fila, 4, "Fecha");
        AgregarColumnaNumerica(fila, 5, "Crc");

        var iconos = new TextBlock();
        fila.Children.Add(iconos);
        Grid.SetColumn(iconos, 6);
        iconos.Bind(TextBlock.TextProperty, new Binding("MarcaDeCifrado"));
        iconos.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DravonixAcento"));
        iconos.HorizontalAlignment = HorizontalAlignment.Center;

        return fila;
    }

    /// <summary>
    /// Agrega a la fila un texto con estilo numérico enlazado a la propiedad indicada.
    /// </summary>
    private static void AgregarColumnaNumerica(Grid fila, int columna, string propiedad)
    {
        var texto = new TextBlock();
        fila.Children.Add(texto);
        Grid.SetColumn(texto, columna);
        texto.Bind(TextBlock.TextProperty, new Binding(propiedad));
        // The "numero" class leaves alignment and font to the styles, so every numeric column
        // looks the same.
        texto.Classes.Add("numero");
    }
}
