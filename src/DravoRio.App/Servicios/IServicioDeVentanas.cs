using DravoRio.App.VistaModelos;

namespace DravoRio.App.Servicios;

/// <summary>Las ventanas propias que abre la ventana principal: el asistente y el progreso.</summary>
public interface IServicioDeVentanas
{
    /// <summary>Muestra el asistente; el modelo lleno si se acepta, <c>null</c> si se cancela.</summary>
    Task<AsistenteViewModel?> PedirOpcionesAsync(AsistenteViewModel inicial);

    /// <summary>Abre la ventana de progreso de una tarea larga.</summary>
    void AbrirProgreso(ProgresoViewModel progreso);

    /// <summary>Cierra la ventana de progreso, si hay una abierta.</summary>
    void CerrarProgreso();
}
