using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using DravoRio.App.VistaModelos;

namespace DravoRio.App.Vistas;

/// <summary>
/// Ventana de una tarea larga: la entrada en curso, el porcentaje, la velocidad, el ratio, lo que
/// queda y los totales, con Pausar/Reanudar, Segundo plano y Cancelar. Se cierra cuando la tarea
/// acaba y se oculta cuando se pasa a segundo plano.
/// </summary>
public partial class VentanaDeProgreso : Window
{
    private ProgresoViewModel? _modelo;

    public VentanaDeProgreso()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>Cierra la ventana, desde el hilo que sea.</summary>
    public void Cerrar() => Dispatcher.UIThread.Post(Close);

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // The events of the previous model are dropped, so only the current task drives the window.
        if (_modelo is not null)
        {
            _modelo.Terminada -= AlTerminar;
            _modelo.PasarASegundoPlano -= AlPasarASegundoPlano;
        }

        _modelo = DataContext as ProgresoViewModel;
        if (_modelo is not null)
        {
            _modelo.Terminada += AlTerminar;
            _modelo.PasarASegundoPlano += AlPasarASegundoPlano;
        }
    }

    private void AlTerminar(object? remitente, EventArgs e) => Cerrar();

    // The task goes on; only the window leaves the screen.
    private void AlPasarASegundoPlano(object? remitente, EventArgs e) => Dispatcher.UIThread.Post(Hide);
}
