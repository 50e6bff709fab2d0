using DravoRio.Core.Conversion;

namespace DravoRio.App.Servicios;

/// <summary>
/// Lo que al soporte le interesa de una conversion: cuantas entradas se pasaron y
/// cuanto ocupa el archivo nuevo.
/// </summary>
/// <param name="Entradas">
/// Cuantas entradas se volcaron al archivo nuevo.
/// </param>
/// <param name="TamanoDestino">
/// Cuanto ocupa el archivo resultante, en bytes.
/// </param>
public readonly record struct ResultadoDeConversion(int Entradas, long TamanoDestino);
