namespace DravoRio.Cli.Infrastructure;

/// <summary>Codigo de salida de un verbo que termino bien.</summary>
internal static class Resultados
{
    /// <summary>Igual que <see cref="ExitCodes.Correcto"/>.</summary>
    public const int Exito = ExitCodes.Correcto;
}
