using DravoRio.Core.Util;

namespace DravoRio.Core.Formats.Comun;

/// <summary>
/// Lo que hay que escribir, cuantas entradas se han omitido y la decision que se aplica a cada
/// entrada del origen.
/// </summary>
internal sealed record PlanDeEdicion(
    IReadOnlyList<SourceItem> AEscribir,
    int Omitidas,
    Func<string, string?> Decidir);
