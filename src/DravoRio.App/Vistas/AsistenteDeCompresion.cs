using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DravoRio.App.VistaModelos;

namespace DravoRio.App.Vistas;

/// Ventana del asistente: el usuario junta lo que quiere comprimir, elige el
/// formato y confirma.
public partial class AsistenteDeCompresion : Window
{
    /// <summary>
    /// Stays false unless the accept button is used, so closing from the title bar counts as a
    /// cancel.
    /// </summary>
    private bool _aceptado;

    public AsistenteDeCompresion() => InitializeComponent();

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// Abre el asistente y, si el usuario confirma, devuelve el modelo ya lleno
    /// (origenes, formato y rutas); si cancela devuelve null.
    public static async Task<AsistenteViewModel?> MostrarAsync(Window padre, AsistenteViewModel modelo)
    {
        var ventana = new AsistenteDeCompresion { DataContext = modelo };
        // The bindings write straight into the caller's model, so edits made before a cancel
        // remain in it.
        await ventana.ShowDialog(padre);
        return ventana._aceptado ? modelo : null;
    }

    private void AlAceptar(object? remitente, RoutedEventArgs e)
    {
        // Set before Close, because the awaiting caller reads it once the dialog ends.
        _aceptado = true;
        Close();
    }

    private void AlCancelar(object? remitente, RoutedEventArgs e)
    {
        _aceptado = false;
        Close();
    }
}
