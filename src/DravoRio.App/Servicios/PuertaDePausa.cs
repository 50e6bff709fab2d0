using System;
using System.Threading;
using DravoRio.Core.Progress;

namespace DravoRio.App.Servicios;

/// <summary>
/// Pausa de las operaciones largas: encaja entre el proceso y el mostrador, y
/// mientras esta en pausa bloquea al que esta haciendo el trabajo, no a la ventana.
/// Es un paso delgado entre los procesos y el avance: cada informe se espera con la
/// puerta cerrada y se empuja igual al reenviarlo; nada mas lo toca.
/// </summary>
public sealed class PuertaDePausa : IProgress<ArchiveProgress>, IDisposable
{
    private readonly Action<ArchiveProgress> _reenviar;
    private readonly CancellationToken _ct;
    // ManualResetEventSlim es reutilizable: se cierra y se abre las veces que haga falta.
    private readonly ManualResetEventSlim _puerta = new(initialState: true);

    public PuertaDePausa(Action<ArchiveProgress> reenviar, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(reenviar);
        _reenviar = reenviar;
        _ct = ct;
    }

    /// <summary>
    /// The gate starts open, so a new instance is never paused.
    /// </summary>
    public bool EnPausa => !_puerta.IsSet;

    public void Pausar() => _puerta.Reset();

    public void Reanudar() => _puerta.Set();

    /// <summary>Pausa si estaba corriendo y sigue si estaba en pausa.</summary>
    public void Alternar()
    {
        if (EnPausa) Reanudar();
        else Pausar();
    }

    public void Report(ArchiveProgress valor)
    {
        // Aqui se detiene el trabajo: la puerta cerrada frena a quien informa el avance.
        // Se espera antes de reenviar para que nada avance mientras dura la pausa.
        _puerta.Wait(_ct);
        _reenviar(valor);
    }

    public void Dispose()
    {
        // Se abre antes de botar el cerrojo, por si algo seguia esperando y no se enterara.
        _puerta.Set();
        _puerta.Dispose();
    }
}
