/*
 * Builds the application's shared look in code by appending Avalonia styles to a Styles
 * collection, each matching controls by type and a style class. The constructor in
 * Estilos.axaml.cs calls Poblar after Estilos.axaml has loaded, so these styles come after the
 * XAML ones. When several styles set the same property, the one added later wins, so the order of
 * the Add calls matters. Nearly every colour and the monospace font are dynamic resource
 * references, looked up by key, so they follow the palette instead of fixing values here.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace DravoRio.App.Estilos
{
    public partial class Estilos
    {
        /// <summary>
        /// Appends every style to estilos in a fixed order and returns nothing. Calling it twice on
        /// the same collection adds a second copy of each style. The servicios argument is used
        /// only to build the dynamic resource references.
        /// </summary>
        public static void Poblar(IServiceProvider servicios, Styles estilos)
        {
            // Wraps a resource key in a dynamic resource reference rather than reading the
            // resource now. A setter holding it resolves the key against the styled control's
            // resources, and updates if the resource changes. A missing key fails only when the
            // value is looked up, not here.
            object Recurso(string clave) => new DynamicResourceExtension(clave).ProvideValue(servicios);

            estilos.Add(new Style(x => x.OfType<Border>().Class("barraDeTitulo"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Recurso("DravonixBarra")),
                    new Setter(Decorator.PaddingProperty, new Thickness(12, 8, 12, 8)),
                }
            });

            // Descendant() reaches TextBlocks at any depth inside the title bar, not only direct
            // children. Each of them takes the bar text colour.
            estilos.Add(new Style(x => x.OfType<Border>().Class("barraDeTitulo").Descendant().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Recurso("DravonixBarraTexto")),
                }
            });

            // Card: surface background, a 1 px border and 8 px rounded corners on every side.
            estilos.Add(new Style(x => x.OfType<Border>().Class("tarjeta"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Recurso("DravonixSuperficie")),
                    new Setter(Border.BorderBrushProperty, Recurso("DravonixBorde")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)),
                }
            });

            // Child() limits this to the Menu's direct MenuItems, the top-level entries shown on
            // the bar. They use the bar text colour at 12 pt normal weight.
            estilos.Add(new Style(x => x.OfType<Menu>().Class("menuDeLaBarra").Child().OfType<MenuItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, Recurso("DravonixBarraTexto")),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
                }
            });

            // Matches only MenuItems nested under another MenuItem of the bar menu, so top-level
            // entries never match. Nested entries switch to the general text colour instead of the
            // bar text colour.
            estilos.Add(new Style(x => x.OfType<Menu>().Class("menuDeLaBarra").Descendant().OfType<MenuItem>().Descendant().OfType<MenuItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
                    new Setter(TemplatedControl.ForegroundProperty, Recurso("DravonixTexto")),
                }
            });

            // Fixes menu icon holders at 16×16 whatever their content measures.
            estilos.Add(new Style(x => x.OfType<Border>().Class("iconoDeMenu"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 16d),
                    new Setter(Layoutable.HeightProperty, 16d),
                }
            });

            // Menu header layout: icon and text side by side with 6 px between them.
            estilos.Add(new Style(x => x.OfType<StackPanel>().Class("cabeceraDeMenu"))
            {
                Setters =
                {
                    new Setter(StackPanel.OrientationProperty, Orientation.Horizontal),
                    new Setter(StackPanel.SpacingProperty, 6d),
                }
            });

            // Vertically centres the header's direct TextBlock children against the icon next to
            // them.
            estilos.Add(new Style(x => x.OfType<StackPanel>().Class("cabeceraDeMenu").Child().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                }
            });

            // Icon for top-level menu entries: 14×14, slightly smaller than the 16 px submenu
            // icon, and vertically centred.
            estilos.Add(new Style(x => x.OfType<Border>().Class("iconoDeMenuPrincipal"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 14d),
                    new Setter(Layoutable.HeightProperty, 14d),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                }
            });

            estilos.Add(new Style(x => x.OfType<Button>().Class("herramienta"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6, 12, 6)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)),
                    new Setter(TemplatedControl.ForegroundProperty, Recurso("DravonixTexto")),
                    new Setter(Layoutable.MinWidthProperty, 76d),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                }
            });

            // Any StackPanel inside a toolbar button is centred with 6 px spacing, which stacks
            // icon and label in a centred column.
            estilos.Add(new Style(x => x.OfType<Button>().Class("herramienta").Descendant().OfType<StackPanel>())
            {
                Setters =
                {
                    new Setter(StackPanel.SpacingProperty, 6d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                }
            });

            // Centres toolbar button text at 12 pt so that labels of different lengths stay under
            // the icon.
            estilos.Add(new Style(x => x.OfType<Button>().Class("herramienta").Descendant().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(TextBlock.FontSizeProperty, 12d),
                }
            });

            // Toolbar icon: 22×22, centred in the button's panel.
            estilos.Add(new Style(x => x.OfType<Border>().Class("iconoDeHerramienta"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 22d),
                    new Setter(Layoutable.HeightProperty, 22d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                }
            });

            estilos.Add(new Style(x => x.OfType<Button>().Class("herramienta").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Recurso("DravonixAcentoSuave")),
                }
            });

            // A disabled toolbar button is dimmed to 38% opacity instead of getting a separate
            // colour scheme.
            estilos.Add(new Style(x => x.OfType<Button>().Class("herramienta").Class(":disabled"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.38d),
                }
            });

            estilos.Add(new Style(x => x.OfType<Button>().Class("miga"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 1, 4, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                    new Setter(TemplatedControl.FontSizeProperty, 12.5d),
                    new Setter(TemplatedControl.ForegroundProperty, Recurso("DravonixTextoSecundario")),
                }
            });

            estilos.Add(new Style(x => x.OfType<ItemsControl>().Child().OfType<ContentPresenter>().NthLastChild(0, 1).Child().OfType<StackPanel>().Child().OfType<Button>().Class("miga"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TemplatedControl.ForegroundProperty, Recurso("DravonixTexto")),
                }
            });

            // Breadcrumb hover paints the soft accent on the template's ContentPresenter, like
            // toolbar buttons do.
            estilos.Add(new Style(x => x.OfType<Button>().Class("miga").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Recurso("DravonixAcentoSuave")),
                }
            });

            // Fixed 36×34 bordered button with its content centred both ways, drawn as a small
            // card beside the breadcrumbs.
            estilos.Add(new Style(x => x.OfType<Button>().Class("migaArriba"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Recurso("DravonixSuperficie")),
                    new Setter(TemplatedControl.BorderBrushProperty, Recurso("DravonixBorde")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)),
                    new Setter(Layoutable.WidthProperty, 36d),
                    new Setter(Layoutable.HeightProperty, 34d),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.ForegroundProperty, Recurso("DravonixTexto")),
                }
            });

            // Dims the up button to 38% when disabled, the same opacity as disabled toolbar
            // buttons.
            estilos.Add(new Style(x => x.OfType<Button>().Class("migaArriba").Class(":disabled"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 0.38d),
                }
            });

            // Small label: 10.5 pt semibold secondary text, indented 4 px from the left.
            estilos.Add(new Style(x => x.OfType<TextBlock>().Class("rotulo"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Recurso("DravonixTextoSecundario")),
                    new Setter(TextBlock.FontSizeProperty, 10.5d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(Layoutable.MarginProperty, new Thickness(4, 0, 0, 0)),
                }
            });

            // Column header text: right-aligned with a 10 px right margin.
            estilos.Add(new Style(x => x.OfType<TextBlock>().Class("encabezado"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Recurso("DravonixTextoSecundario")),
                    new Setter(TextBlock.FontSizeProperty, 11.5d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 10, 0)),
                }
            });

            estilos.Add(new Style(x => x.OfType<Button>().Class("encabezadoPulsable"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 10, 0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                    new Setter(TemplatedControl.ForegroundProperty, Recurso("DravonixTextoSecundario")),
                    new Setter(TemplatedControl.FontSizeProperty, 11.5d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Right),
                }
            });

            // Soft accent on hover for clickable headers, painted on the template's presenter.
            estilos.Add(new Style(x => x.OfType<Button>().Class("encabezadoPulsable").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Recurso("DravonixAcentoSuave")),
                }
            });

            // Row icon: 17×17, vertically centred in the row.
            estilos.Add(new Style(x => x.OfType<Border>().Class("iconoDeFila"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 17d),
                    new Setter(Layoutable.HeightProperty, 17d),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                }
            });

            // Drop box: raised-surface background with a 1 px border and 8 px corners.
            estilos.Add(new Style(x => x.OfType<Border>().Class("recuadroDeSoltar"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, Recurso("DravonixBorde")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(8, 8, 8, 8)),
                    new Setter(Border.BackgroundProperty, Recurso("DravonixSuperficieAlta")),
                }
            });

            // Secondary text at 12 pt in the muted colour.
            estilos.Add(new Style(x => x.OfType<TextBlock>().Class("secundario"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Recurso("DravonixTextoSecundario")),
                    new Setter(TextBlock.FontSizeProperty, 12d),
                }
            });

            // Numbers use the monospace font resource and are right-aligned so digits of stacked
            // values line up.
            estilos.Add(new Style(x => x.OfType<TextBlock>().Class("numero"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, Recurso("DravonixFuenteMono")),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                    new Setter(TextBlock.ForegroundProperty, Recurso("DravonixTexto")),
                    new Setter(TextBlock.FontSizeProperty, 12d),
                }
            });

            // Title: 16 pt semibold in the primary text colour.
            estilos.Add(new Style(x => x.OfType<TextBlock>().Class("titulo"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 16d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, Recurso("DravonixTexto")),
                }
            });

            estilos.Add(new Style(x => x.OfType<Border>().Class("soltar"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, Recurso("DravonixBorde")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(2, 2, 2, 2)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(10, 10, 10, 10)),
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                }
            });

            estilos.Add(new Style(x => x.OfType<Border>().Class("soltar").Class("activa"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, Recurso("DravonixAcento")),
                    new Setter(Border.BackgroundProperty, Recurso("DravonixAcentoSuave")),
                }
            });

            // Status bar: same bar colour as the title bar, with 14 px horizontal and 7 px
            // vertical padding.
            estilos.Add(new Style(x => x.OfType<Border>().Class("barraDeEstado"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Recurso("DravonixBarra")),
                    new Setter(Decorator.PaddingProperty, new Thickness(14, 7, 14, 7)),
                }
            });

            // All text inside the status bar takes the bar text colour at 12 pt.
            estilos.Add(new Style(x => x.OfType<Border>().Class("barraDeEstado").Descendant().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Recurso("DravonixBarraTexto")),
                    new Setter(TextBlock.FontSizeProperty, 12d),
                }
            });

            // Button strip: raised surface with only a 1 px top border separating it from the
            // content above.
            estilos.Add(new Style(x => x.OfType<Border>().Class("barraDeBotones"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Recurso("DravonixSuperficieAlta")),
                    new Setter(Border.BorderBrushProperty, Recurso("DravonixBorde")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                    new Setter(Decorator.PaddingProperty, new Thickness(12, 10, 12, 10)),
                }
            });

            // Primary button: bar colours, semibold, centred content and 18 px horizontal padding.
            estilos.Add(new Style(x => x.OfType<Button>().Class("principal"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Recurso("DravonixBarra")),
                    new Setter(TemplatedControl.ForegroundProperty, Recurso("DravonixBarraTexto")),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(18, 7, 18, 7)),
                }
            });

            // On hover the presenter keeps the bar background and only its text turns to the
            // accent colour. Setting the background here as well holds it at the bar colour while
            // the pointer is over the button.
            estilos.Add(new Style(x => x.OfType<Button>().Class("principal").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Recurso("DravonixBarra")),
                    new Setter(ContentPresenter.ForegroundProperty, Recurso("DravonixAcento")),
                }
            });

            // Section label: 12 pt in the secondary text colour.
            estilos.Add(new Style(x => x.OfType<TextBlock>().Class("rotuloDeSeccion"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(TextBlock.ForegroundProperty, Recurso("DravonixTextoSecundario")),
                }
            });

            // Component row: a 1 px top border acts as a divider between rows, with 14×9 px
            // padding.
            estilos.Add(new Style(x => x.OfType<Border>().Class("filaDeComponente"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, Recurso("DravonixBorde")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                    new Setter(Decorator.PaddingProperty, new Thickness(14, 9, 14, 9)),
                }
            });

            estilos.Add(new Style(x => x.OfType<ItemsControl>().Child().OfType<ContentPresenter>().NthChild(0, 1).Child().OfType<Border>().Class("filaDeComponente"))
            {
                Setters =
                {
                    new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                }
            });

            // No class in the selector, so it applies to every ProgressBar: accent fill, 8 px
            // tall, 4 px corners (half the height).
            estilos.Add(new Style(x => x.OfType<ProgressBar>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, Recurso("DravonixAcento")),
                    new Setter(Layoutable.HeightProperty, 8d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)),
                }
            });

            // Selected list items get the soft accent on the presenter inside their template.
            estilos.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Recurso("DravonixAcentoSuave")),
                }
            });

            // Matches a Border named PART_LayoutRoot in the selected tree item's template. If the
            // template has no Border by that name, the style matches nothing and selected items
            // keep the theme's colour.
            estilos.Add(new Style(x => x.OfType<TreeViewItem>().Class(":selected").Template().OfType<Border>().Name("PART_LayoutRoot"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Recurso("DravonixAcentoSuave")),
                }
            });
        }
    }
}
