using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DravoRio.App.Vistas;

public partial class VentanaPrincipal : Window
{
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
        boton.Bind(Button.CommandProperty, new Binding("DataContext.NavegarAMigaCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // The crumb's Ruta goes to the command as its parameter, so every button shares one
        // command.
        boton.Bind(Button.CommandParameterProperty, new Binding("Ruta"));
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
}
