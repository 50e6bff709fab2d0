using Avalonia.Controls;
using DravoRio.App.VistaModelos;
using DravoRio.App.Vistas;

namespace DravoRio.App.Servicios;

/// <summary>
/// Mantiene la ventana de progreso propia de la aplicacion.
/// </summary>
/// <remarks>
/// La ventana se guarda aqui para poder cerrarla despues, y antes de abrir otra.
/// </remarks>
public sealed class ServicioDeVentanas : IServicioDeVentanas
{
    private readonly Window _principal;
    private VentanaDeProgreso? _progreso;

    public ServicioDeVentanas(Window principal)
    {
        _principal = principal ?? throw new ArgumentNullException(nameof(principal));
    }

    public Task<AsistenteViewModel?> PedirOpcionesAsync(AsistenteViewModel inicial) =>
        AsistenteDeCompresion.MostrarAsync(_principal, inicial);

    /// <summary>
    /// Only one progress window exists at a time; opening another first closes the previous one.
    /// </summary>
    public void AbrirProgreso(ProgresoViewModel progreso)
    {
        ArgumentNullException.ThrowIfNull(progreso);

        CerrarProgreso();

        _progreso = new VentanaDeProgreso { DataContext = progreso };
        // Shown as owned by the main window, without blocking it.
        _progreso.Show(_principal);
    }

    public void CerrarProgreso()
    {
        _progreso?.Cerrar();
        // Cleared even when no window was open, so calling this twice is harmless.
        _progreso = null;
    }
}
