using System;
using Avalonia;
using Avalonia.Logging;

namespace DravoRio.App;

/// <summary>Arranque de DravoRio: monta la aplicación Avalonia y lanza la ventana principal.</summary>
internal static class Program
{
    /// <summary>
    /// Lanza la aplicación de escritorio con los argumentos de la línea de órdenes.
    /// </summary>
    /// <returns>El código de salida de la aplicación, o 2 si no ha podido arrancar.</returns>
    [STAThread]
    public static int Main(string[] argumentos)
    {
        try
        {
            // This blocks until the main window closes and returns the lifetime's exit code.
            return ConstruirAvalonia().StartWithClassicDesktopLifetime(argumentos);
        }
        catch (Exception e)
        {
            // The full exception, including the stack trace, goes to stderr because no window may
            // exist yet to show it.
            Console.Error.WriteLine($"DravoRio no ha podido arrancar: {e}");
            // Exit code 2 lets scripts tell a startup failure apart from a normal exit.
            return 2;
        }
    }

    /// <summary>Configura Avalonia: detección de plataforma, fuente Inter y registro de avisos.</summary>
    public static AppBuilder ConstruirAvalonia()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
