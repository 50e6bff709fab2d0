using Microsoft.Extensions.Logging;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;

namespace DravoRio.Core.Formats.Comun;

// PLACEHOLDER (issue 2): replaced by the real extractor.
internal static class ExtractorComun
{
    public static Task<ExtractResult> ExtraerAsync(
        IAsyncEnumerable<EntradaLeida> entradas, string carpetaDestino, ExtractOptions opciones,
        ResumenPrevio resumen, IProgress<ArchiveProgress>? progreso, ILogger registro, CancellationToken ct = default)
        => throw new NotImplementedException();
}

internal static class FlujoConErroresTraducidos
{
    public static Stream Envolver(Stream interno, string entrada) => throw new NotImplementedException();
}
