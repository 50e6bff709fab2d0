using System.ComponentModel;
using System.Diagnostics;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;

using DravoRio.App.Idiomas;
using DravoRio.App.VistaModelos;

namespace DravoRio.App.Vistas;

/// <summary>
/// Ventana modal "Acerca de": identidad del programa con comprobación de
/// actualizaciones y apartado de licencias. Solo presenta; toda la lógica
/// vive en <see cref="AcercaDeViewModel"/>.
/// </summary>
public partial class VentanaAcercaDe : Window
{
    public VentanaAcercaDe()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Abre la ventana como diálogo modal de la ventana dada como padre. El
    /// portapapeles viaja hasta el VM por su API de <see cref="Clipboard"/>
    /// pública, sin exponer la ventana.
    /// </summary>
    public static async Task MostrarAsync(Window padre, Textos textos)
    {
        ArgumentNullException.ThrowIfNull(padre);
        ArgumentNullException.ThrowIfNull(textos);

        var ventana = new VentanaAcercaDe { Title = textos.MenuAcercaDe };
        // When the window has no clipboard, the callback yields a null Task instead of throwing.
        var modelo = new AcercaDeViewModel(
            textos,
            texto => ventana.Clipboard?.SetTextAsync(texto),
            ventana.AbrirEnElNavegador);
        ventana.DataContext = modelo;

        // Completes only when the dialog closes, so callers can await the whole interaction.
        await ventana.ShowDialog(padre);
    }

    private void AlCerrar(object? remitente, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Abre una dirección en el navegador. Solo acepta direcciones https: el
    /// enlace visible de los avisos de licencia es fijo, pero se valida igual
    /// por si alguna vez llega dato externo.
    /// </summary>
    private void AbrirEnElNavegador(string direccion)
    {
        // Anything that is not an absolute https address, including relative or malformed text, is
        // silently ignored, so no other scheme ever reaches the shell.
        if (!Uri.TryCreate(direccion, UriKind.Absolute, out Uri? destino)
            || destino.Scheme != Uri.UriSchemeHttps)
        {
            return;
        }

        // UseShellExecute hands the address to the system's default handler; the returned Process
        // is disposed at once because only the launch matters, not the browser's lifetime.
        try
        {
            using Process? proceso = Process.Start(new ProcessStartInfo(destino.AbsoluteUri) { UseShellExecute = true });
        }
#pragma warning disable CA1031 // el navegador por defecto puede no existir en la máquina: no es un fallo suyo
        catch (Exception excepcion) when (excepcion is Win32Exception or InvalidOperationException)
        {
        }
#pragma warning restore CA1031
    }
}
