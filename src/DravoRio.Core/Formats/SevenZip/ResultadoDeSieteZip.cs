using DravoRio.Core.Abstractions;

namespace DravoRio.Core.Formats.SevenZip;

/// <summary>Lo que queda dicho de un 7z escrito.</summary>
internal sealed record ResultadoDeSieteZip
{
    /// <summary>Las entradas escritas.</summary>
    public int Entradas { get; init; }

    /// <summary>Las carpetas del archivo.</summary>
    public int Bloques { get; init; }

    /// <summary>Los bytes originales que se escribieron.</summary>
    public long BytesLeidos { get; init; }

    /// <summary>Lo que el archivo ocupa de verdad.</summary>
    public long BytesEscritos { get; init; }

    /// <summary>Lo que no se pudo leer de la entrada.</summary>
    public IReadOnlyList<ArchiveIssue> Incidencias { get; init; } = [];
}
