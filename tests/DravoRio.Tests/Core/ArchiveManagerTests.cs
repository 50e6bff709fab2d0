using DravoRio.Core;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;

namespace DravoRio.Tests.Core;

public class ArchiveManagerTests
{
    /// <summary>Crea ".xz" pero no ".tar.xz": así lo declara su <c>PuedeCrearComo</c>.</summary>
    private sealed class SoloXz : ArchiveProviderBase
    {
        public override ArchiveCapabilities Capacidades { get; } = new()
        {
            Formato = ArchiveFormat.Xz, Nombre = "xz", Extensiones = [".xz"], PuedeCrear = true,
        };

        public override IAsyncEnumerable<ArchiveEntry> ListarAsync(string r, ArchiveOptions o, CancellationToken ct = default) => throw new NotSupportedException();
        public override Task<ArchiveInfo> ObtenerInformacionAsync(string r, ArchiveOptions o, CancellationToken ct = default) => throw new NotSupportedException();
        public override Task<ExtractResult> ExtraerAsync(string r, string d, ExtractOptions o, IProgress<ArchiveProgress>? p = null, CancellationToken ct = default) => throw new NotSupportedException();
        public override Task<TestResult> ProbarAsync(string r, ArchiveOptions o, IProgress<ArchiveProgress>? p = null, CancellationToken ct = default) => throw new NotSupportedException();
    }

    [Fact]
    public void NoSeAbreParaEscribirUnaExtensionQueElProveedorNoCrea()
    {
        var gestor = new ArchiveManager();
        gestor.Registrar(new SoloXz());
        Assert.Throws<UnsupportedFormatException>(() => gestor.AbrirParaEscribir("/nada/x.tar.xz"));
        Assert.DoesNotContain(".tar.xz", gestor.ExtensionesDeEscritura());
    }
}
