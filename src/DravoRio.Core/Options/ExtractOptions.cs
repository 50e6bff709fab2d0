using DravoRio.Core.Abstractions;

namespace DravoRio.Core.Options;

/// <summary>Opciones de extracción.</summary>
public sealed record ExtractOptions
{
    /// <summary>Recrear las carpetas del archivo; si no, todo va a la carpeta de destino.</summary>
    public bool ConservarRutas { get; init; } = true;

    /// <summary>Qué hacer con un fichero que ya existe.</summary>
    public OverwritePolicy PoliticaDeSobrescritura { get; init; }

    /// <summary>Máscaras de las entradas que se extraen; vacía, todas.</summary>
    public IReadOnlyList<string> Incluir { get; init; } = [];

    /// <summary>Máscaras de las entradas que no se extraen.</summary>
    public IReadOnlyList<string> Excluir { get; init; } = [];

    /// <summary>Pregunta qué hacer con un fichero existente (destino, entrada, cancelación).</summary>
    public Func<string, ArchiveEntry, CancellationToken, ValueTask<OverwriteDecision>>? Preguntar { get; init; }

    /// <summary>Contraseña.</summary>
    public string? Contrasena { get; init; }

    /// <summary>Relación máxima entre original y comprimido; 0, sin límite.</summary>
    public double RatioMaximo { get; init; }

    /// <summary>Bytes máximos que se escriben; 0, sin límite.</summary>
    public long BytesMaximos { get; init; }
}
