namespace DravoRio.Core.Progress;

/// <summary>Estado de una operación larga.</summary>
public sealed record ArchiveProgress
{
    /// <summary>Fase actual.</summary>
    public ArchivePhase Fase { get; init; }

    /// <summary>Entrada en curso.</summary>
    public string EntradaActual { get; init; } = "";

    /// <summary>Tamaño de la entrada en curso.</summary>
    public long TotalBytesEntrada { get; init; }

    /// <summary>Bytes procesados hasta ahora.</summary>
    public long BytesTotales { get; init; }

    /// <summary>Bytes que se esperan en total; 0, desconocido.</summary>
    public long TotalBytesEsperados { get; init; }

    /// <summary>Entradas terminadas.</summary>
    public int EntradasProcesadas { get; init; }

    /// <summary>Entradas en total; 0, desconocido.</summary>
    public int TotalEntradas { get; init; }

    /// <summary>Tiempo transcurrido.</summary>
    public TimeSpan Transcurrido { get; init; }

    /// <summary>Porcentaje hecho, o <c>null</c> si no se conoce el total.</summary>
    public double? Porcentaje => TotalBytesEsperados > 0
        ? Math.Clamp(100.0 * BytesTotales / TotalBytesEsperados, 0, 100)
        : TotalEntradas > 0 ? Math.Clamp(100.0 * EntradasProcesadas / TotalEntradas, 0, 100) : null;

    /// <summary>Velocidad media.</summary>
    public double BytesPorSegundo => Transcurrido.TotalSeconds > 0 ? BytesTotales / Transcurrido.TotalSeconds : 0;

    /// <summary>Tiempo que falta, o <c>null</c> si no se puede estimar.</summary>
    public TimeSpan? Restante => Porcentaje is double p && p > 0 && Transcurrido > TimeSpan.Zero
        ? TimeSpan.FromSeconds(Transcurrido.TotalSeconds * (100 - p) / p)
        : null;
}
