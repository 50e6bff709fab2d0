using System.Globalization;
using DravoRio.Core.Progress;

namespace DravoRio.Cli.Infrastructure;

/// <summary>
/// Progreso en una sola linea de la salida de error, redibujada en su sitio. Desactivada (o con la
/// salida de error redirigida) no escribe nada.
/// </summary>
internal sealed class BarraDeProgreso(bool desactivada) : IProgress<ArchiveProgress>, IDisposable
{
    private readonly bool _apagada = desactivada || Console.IsErrorRedirected;
    private readonly object _cerrojo = new();
    private long _ultimoDibujo;
    private int _ancho;

    /// <summary>Redibuja la linea, como mucho diez veces por segundo.</summary>
    public void Report(ArchiveProgress progreso)
    {
        if (_apagada)
        {
            return;
        }

        lock (_cerrojo)
        {
            var ahora = Environment.TickCount64;
            if (ahora - _ultimoDibujo < 100)
            {
                return;
            }
            _ultimoDibujo = ahora;

            var porcentaje = progreso.Porcentaje is double p ? p.ToString("0.0", CultureInfo.CurrentCulture) + " %" : "";
            var linea = $"{porcentaje,7}  {Formato.Tamano(progreso.BytesTotales),9}  {progreso.EntradaActual}";
            // One column less than the window, so the cursor never wraps to a new line.
            var maximo = Math.Max(20, (Console.IsOutputRedirected ? 80 : Console.WindowWidth) - 1);
            if (linea.Length > maximo)
            {
                linea = linea[..maximo];
            }

            Console.Error.Write("\r" + linea.PadRight(_ancho));
            _ancho = linea.Length;
        }
    }

    /// <summary>Borra la linea de progreso, si hay alguna.</summary>
    public void Limpiar()
    {
        lock (_cerrojo)
        {
            if (_ancho > 0)
            {
                Console.Error.Write("\r" + new string(' ', _ancho) + "\r");
                _ancho = 0;
            }
        }
    }

    /// <summary>Igual que <see cref="Limpiar"/>.</summary>
    public void Dispose() => Limpiar();
}
