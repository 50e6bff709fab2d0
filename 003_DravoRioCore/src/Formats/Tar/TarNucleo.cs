using Microsoft.Extensions.Logging;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Formats.Comun;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;

namespace DravoRio.Core.Formats.Tar;

// PLACEHOLDER (issue 3): replaced by the real tar core.
internal static class TarNucleo
{
    public static Stream AbrirLectura(string ruta) => throw new NotImplementedException();
    public static IAsyncEnumerable<EntradaLeida> LeerAsync(string ruta, ArchiveFormat contenedor, CancellationToken ct = default) => throw new NotImplementedException();
    public static Task<ArchiveInfo> InformacionAsync(string ruta, ArchiveFormat contenedor, ArchiveFormat formatoInformado, string formatoTexto, CancellationToken ct = default) => throw new NotImplementedException();
    public static Task<AddResult> AgregarAsync(string ruta, ArchiveFormat contenedor, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones, IProgress<ArchiveProgress>? progreso, ILogger registro, CancellationToken ct = default) => throw new NotImplementedException();
    public static Task<AddResult> ActualizarAsync(string ruta, ArchiveFormat contenedor, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones, IProgress<ArchiveProgress>? progreso, ILogger registro, CancellationToken ct = default) => throw new NotImplementedException();
    public static Task<AddResult> EliminarAsync(string ruta, ArchiveFormat contenedor, IReadOnlyList<string> mascaras, ArchiveOptions opciones, IProgress<ArchiveProgress>? progreso, ILogger registro, CancellationToken ct = default) => throw new NotImplementedException();
    public static Task<AddResult> RenombrarAsync(string ruta, ArchiveFormat contenedor, string viejo, string nuevo, ArchiveOptions opciones, IProgress<ArchiveProgress>? progreso, ILogger registro, CancellationToken ct = default) => throw new NotImplementedException();
}

internal static class TarCompresionExterna
{
    public static bool PuedeDescomprimir(ArchiveFormat formato) => false;
    public static Stream Descomprimir(Stream capa, ArchiveFormat formato) => throw new NotImplementedException();
}
