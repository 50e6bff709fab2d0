using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;

namespace DravoRio.Core.Formats.Flujos;

// PLACEHOLDER: replaced by the real provider in its own issue.
public sealed class FlujoProvider : ArchiveProviderBase
{
    public FlujoProvider(ILogger<FlujoProvider>? registro = null) { }

    public override ArchiveCapabilities Capacidades { get; } = new() { Formato = ArchiveFormat.Gzip, Nombre = "gzip" };

    public override IAsyncEnumerable<ArchiveEntry> ListarAsync(string rutaArchivo, ArchiveOptions opciones, CancellationToken ct = default)
        => throw new NotImplementedException();

    public override Task<ArchiveInfo> ObtenerInformacionAsync(string rutaArchivo, ArchiveOptions opciones, CancellationToken ct = default)
        => throw new NotImplementedException();

    public override Task<ExtractResult> ExtraerAsync(string rutaArchivo, string carpetaDestino, ExtractOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => throw new NotImplementedException();

    public override Task<TestResult> ProbarAsync(string rutaArchivo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => throw new NotImplementedException();
}
