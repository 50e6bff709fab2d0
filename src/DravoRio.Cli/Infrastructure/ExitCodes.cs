namespace DravoRio.Cli.Infrastructure;

/// <summary>
/// Codigos de salida del proceso. Siguen, donde procede, los de 7-Zip.
/// </summary>
internal static class ExitCodes
{
    public const int Correcto = 0;

    public const int Advertencia = 1;

    public const int ErrorFatal = 2;

    public const int ErrorCrc = 3;

    public const int ErrorContrasena = 4;

    /// <summary>El propio 7-Zip lo usa cuando se cancela de forma limpia.</summary>
    public const int Cancelado = 255;
}
