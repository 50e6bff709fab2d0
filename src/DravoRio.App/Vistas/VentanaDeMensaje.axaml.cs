using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DravoRio.App.Idiomas;

namespace DravoRio.App.Vistas;

/// <summary>
/// Ventana modal generica con un titulo, un mensaje y los botones Aceptar/Cancelar.
/// </summary>
public partial class VentanaDeMensaje : Window
{
    /// <summary>
    /// Starts false and is set true only by the Accept handler.
    /// </summary>
    private bool _aceptado;

    public VentanaDeMensaje()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Muestra un mensaje, opcionalmente con el boton Cancelar, y espera a que el
    /// usuario lo cierre antes de devolver el control.
    /// </summary>
    public static async Task MostrarAsync(Window padre, string titulo, string mensaje, Textos textos, bool conCancelar)
    {
        var ventana = Preparar(titulo, mensaje, textos, conCancelar);
        await ventana.ShowDialog(padre).ConfigureAwait(true);
    }

    /// <summary>
    /// Muestra una pregunta con los botones Aceptar y Cancelar y devuelve true si el
    /// usuario eligio Aceptar.
    /// </summary>
    public static async Task<bool> PreguntarAsync(Window padre, string titulo, string pregunta, Textos textos)
    {
        var ventana = Preparar(titulo, pregunta, textos, conCancelar: true);
        // The task completes only once the window closes; resuming on the UI thread keeps the read
        // of the result on the thread that set it.
        await ventana.ShowDialog(padre).ConfigureAwait(true);
        // Closing the window any other way leaves this false, so only Accept yields true.
        return ventana._aceptado;
    }

    private static VentanaDeMensaje Preparar(string titulo, string mensaje, Textos textos, bool conCancelar)
    {
        // Checked before the window is created, so a null argument never builds a window.
        ArgumentNullException.ThrowIfNull(textos);
        var ventana = new VentanaDeMensaje { Title = titulo };
        // Each named control is filled only if found, so a renamed element is skipped rather than
        // throwing.
        var encabezado = ventana.FindControl<TextBlock>("Encabezado");
        if (encabezado is not null)
        {
            encabezado.Text = titulo;
        }

        var aceptar = ventana.FindControl<Button>("BotonAceptar");
        if (aceptar is not null)
        {
            aceptar.Content = textos.Aceptar;
        }

        var cuerpo = ventana.FindControl<SelectableTextBlock>("Cuerpo");
        if (cuerpo is not null)
        {
            cuerpo.Text = mensaje;
        }

        // The Cancel button is hidden in the markup, so it appears only when asked for.
        if (conCancelar)
        {
            var cancelar = ventana.FindControl<Button>("BotonCancelar");
            if (cancelar is not null)
            {
                cancelar.Content = textos.Cancelar;
                cancelar.IsVisible = true;
            }
        }

        return ventana;
    }

    private void AlAceptar(object? remitente, RoutedEventArgs e)
    {
        _aceptado = true;
        Close();
    }

    private void AlCancelar(object? remitente, RoutedEventArgs e)
    {
        _aceptado = false;
        Close();
    }
}
