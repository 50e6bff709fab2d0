using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using DravoRio.App.Idiomas;
using DravoRio.App.Servicios;
using DravoRio.App.Vistas;
using DravoRio.App.VistaModelos;

namespace DravoRio.App;

/// <summary>Punto de entrada Avalonia de DravoRio.</summary>
public class App : Avalonia.Application
{
    /// <summary>Carga los estilos Fluent y los recursos XAML de la aplicación.</summary>
    public override void Initialize()
    {
        // Loads App.axaml, which registers the Fluent theme and merges the colour and icon
        // dictionaries. It must run before any window is created.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Crea la ventana principal y conecta su modelo de vista. Los argumentos de la línea de
    /// órdenes admiten --tema &lt;nombre&gt;, --idioma &lt;codigo&gt; y, en cualquier posición, la ruta
    /// de un archivo (lo que permite abrir DravoRio con un fichero desde Windows).
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a window. Under any other lifetime, the arguments
        // are ignored.
        if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var ventana = new VentanaPrincipal();
            var modelo = new VentanaPrincipalViewModel(
                new ServicioDeArchivos(),
                new ServicioDeDialogos(ventana),
                new ServicioDeVentanas(ventana));

            // Args can be null, so an empty list stands in and the helpers below never receive
            // null.
            var argumentos = desktop.Args ?? System.Array.Empty<string>();
            // Theme and language go to the model before it becomes the DataContext, so bindings
            // read the requested values on their first pass.
            if (TemaPedido(argumentos) is { } tema)
            {
                modelo.Tema = tema;
            }
            if (IdiomaPedido(argumentos) is { } idioma)
            {
                modelo.Idioma = idioma;
            }

            ventana.DataContext = modelo;
            desktop.MainWindow = ventana;

            // This runs after MainWindow is assigned, so loading starts with the window already
            // wired up.
            if (PrimerArchivo(argumentos) is { } archivo)
            {
                // Sin await: abrir el archivo no debe retrasar el arranque de la ventana. It starts once
                // the window is shown, so the password or error dialog it may raise has a visible owner.
                ventana.Opened += (_, _) => _ = modelo.CargarAsync(archivo);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Busca en los argumentos un <c>--tema</c> (o <c>--theme</c>) seguido del nombre de un
    /// tema reconocido por <see cref="TemasDeDravoRio.Buscar"/>; <c>null</c> si no hay un
    /// tema válido pedido.
    /// </summary>
    internal static TemaDeColor? TemaPedido(IReadOnlyList<string> argumentos)
    {
        ArgumentNullException.ThrowIfNull(argumentos);

        // The loop stops one short of the end, so a trailing flag with no value is ignored.
        for (var i = 0; i < argumentos.Count - 1; i++)
        {
            // Only the first theme flag counts. If its value is unknown, the method returns null
            // and does not look at any later flag.
            if (argumentos[i] is "--tema" or "--theme")
            {
                var clave = argumentos[i + 1];
                return TemasDeDravoRio.Todos.Any(
                    t => string.Equals(t.Clave, clave, StringComparison.OrdinalIgnoreCase))
                    ? TemasDeDravoRio.Buscar(clave)
                    : null;
            }
        }

        return null;
    }

    /// <summary>
    /// Busca en los argumentos un <c>--idioma</c> (o <c>--language</c>/<c>--lang</c>) seguido
    /// de un código reconocido por <see cref="IdiomasDeDravoRio.Buscar"/>; <c>null</c> si no
    /// hay un idioma válido pedido.
    /// </summary>
    internal static Idioma? IdiomaPedido(IReadOnlyList<string> argumentos)
    {
        ArgumentNullException.ThrowIfNull(argumentos);

        for (var i = 0; i < argumentos.Count - 1; i++)
        {
            // As with the theme, only the first language flag counts, and an unknown code gives
            // null.
            if (argumentos[i] is "--idioma" or "--language" or "--lang")
            {
                var clave = argumentos[i + 1];
                return IdiomasDeDravoRio.Todos.Any(
                    l => string.Equals(l.Clave, clave, StringComparison.OrdinalIgnoreCase))
                    ? IdiomasDeDravoRio.Buscar(clave)
                    : null;
            }
        }

        return null;
    }

    /// <summary>
    /// Primer argumento de <paramref name="argumentos"/> que no es una opción y apunta a un
    /// archivo existente; <c>null</c> si no hay ninguno. Los valores pedidos juntos a
    /// <c>--tema</c>/<c>--idioma</c> (que son opciones, no archivos) se saltan sin mirarse
    /// como rutas, para no abrirlos por error.
    /// </summary>
    internal static string? PrimerArchivo(IReadOnlyList<string> argumentos)
    {
        ArgumentNullException.ThrowIfNull(argumentos);

        for (var i = 0; i < argumentos.Count; i++)
        {
            // The argument after any "--" option is skipped, even for unknown flags. For example,
            // "--x file.zip" never opens file.zip.
            if (argumentos[i].StartsWith("--", StringComparison.Ordinal))
            {
                i++; // su valor (si lo lleva) no puede ser el archivo
                continue;
            }

            if (File.Exists(argumentos[i]))
            {
                return argumentos[i];
            }
        }

        return null;
    }
}
