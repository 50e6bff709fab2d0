using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using DravoRio.App.Modelos;
using DravoRio.App.VistaModelos;

namespace DravoRio.App.Vistas;

/// <summary>
/// Ventana principal de DravoRio.
/// </summary>
public partial class VentanaPrincipal : Window
{
    /// <summary>
    /// Construye una fila de la tabla de elementos: icono y símbolo del tipo, tamaño, tamaño comprimido,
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

        var simbolo = new TextBlock();
        cabecera.Children.Add(simbolo);
        simbolo.Bind(TextBlock.TextProperty, new Binding("SimboloDeTipo"));
        // The character ellipsis shortens long type symbols inside the star column instead of
        // pushing into the size column.
        simbolo.TextTrimming = TextTrimming.CharacterEllipsis;
        // The dynamic resource binding means the colour follows theme changes while the window
        // stays open.
        simbolo.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("DravonixTexto"));
        simbolo.Bind(ToolTip.TipProperty, new Binding("TipoDeItem"));

        // Each column number here must match a definition above; a value of 7 or more lands in the
        // last column.
        AgregarColumnaNumerica(fila, 1, "TamanoTexto");
        AgregarColumnaNumerica(fila, 2, "TamanoComprimidoTexto");
        AgregarColumnaNumerica(fila, 3, "ProporcionDeCompresionTexto");
        AgregarColumnaNumerica(fila, 4, "FechaModificacion");
        AgregarColumnaNumerica(fila, 5, "FechaCreacion");

        var iconos = new TextBlock();
        fila.Children.Add(iconos);
        Grid.SetColumn(iconos, 6);
        iconos.Bind(TextBlock.TextProperty, new Binding("IconosRelevantes"));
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
