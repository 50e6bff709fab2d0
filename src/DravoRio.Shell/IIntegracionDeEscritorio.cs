namespace DravoRio.Shell;

/// <summary>
/// Puerta a la integración con el escritorio de un sistema operativo concreto.
/// </summary>
/// <remarks>
/// Windows y Linux la implementan porque su mecanismo no tiene nada que ver (el registro frente al
/// sistema XDG), pero <b>quien usa</b> DravoRio no quiere enterarse de cuál está tocando.
/// </remarks>
public interface IIntegracionDeEscritorio
{
    /// <summary>Nombre para mostrar en la salida (<c>Registro de Windows</c>, <c>Escritorio de Linux (XDG)</c>…).</summary>
    string Nombre { get; }

    /// <summary>Verdadero si la integración es aplicable en el sistema actual.</summary>
    bool Disponible { get; }

    /// <summary>Instala la integración según lo indicado en <paramref name="opciones" />.</summary>
    Task<ResultadoDeIntegracion> InstalarAsync(OpcionesDeIntegracion opciones, CancellationToken ct = default);

    /// <summary>Deshace lo anterior. <paramref name="opciones" /> indica, entre otras cosas, si es una simulación.</summary>
    Task<ResultadoDeIntegracion> DesinstalarAsync(OpcionesDeIntegracion opciones, CancellationToken ct = default);

    /// <summary>Lo que está instalado ahora mismo, sin tocar nada.</summary>
    Task<EstadoDeIntegracion> ConsultarAsync(CancellationToken ct = default);
}
