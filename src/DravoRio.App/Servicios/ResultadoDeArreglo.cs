namespace DravoRio.App.Servicios;

/// <summary>
/// Resultado de intentar un arreglo: si quedo reparado y el mensaje que lo explica.
/// </summary>
public readonly record struct ResultadoDeArreglo(bool Reparado, string Mensaje);
