using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Detection;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;

namespace DravoRio.Core.Conversion;

/// <summary>Resultado de convertir un archivo a otro formato.</summary>
public sealed record ConvertResult
{
    /// <summary>Archivo de origen.</summary>
    public required string Origen { get; init; }

    /// <summary>Archivo creado.</summary>
    public required string Destino { get; init; }

    /// <summary>Formato del origen.</summary>
    public ArchiveFormat FormatoOrigen { get; init; }

    /// <summary>Formato del archivo creado.</summary>
    public ArchiveFormat FormatoDestino { get; init; }

    /// <summary>Entradas escritas en el destino.</summary>
    public int Entradas { get; init; }

    /// <summary>Tamaño del origen.</summary>
    public long TamanoOrigen { get; init; }

    /// <summary>Tamaño del destino.</summary>
    public long TamanoDestino { get; init; }

    /// <summary>Ahorro en porcentaje frente al origen; negativo si el destino es mayor, 0 sin destino.</summary>
    public double Ahorro => TamanoOrigen <= 0 || TamanoDestino <= 0 ? 0 : (1 - (double)TamanoDestino / TamanoOrigen) * 100;

    /// <summary>Se borró el origen.</summary>
    public bool OriginalBorrado { get; init; }

    /// <summary>Incidencias de la extracción y de la escritura.</summary>
    public IReadOnlyList<ArchiveIssue> Incidencias { get; init; } = [];

    /// <summary>Alguna incidencia es un error.</summary>
    public bool HuboErrores => Incidencias.Any(i => i.Gravedad == IssueSeverity.Error);
}

/// <summary>
/// Convierte un archivo a otro formato: extrae el origen a una carpeta temporal y crea el destino
/// con ella a través de <see cref="ArchiveManager"/>.
/// </summary>
public sealed class ArchiveConverter(ArchiveManager gestor, ILogger<ArchiveConverter>? registro = null)
{
    private readonly ILogger _registro = registro ?? NullLogger<ArchiveConverter>.Instance;

    /// <summary>
    /// Convierte <paramref name="origen"/> en <paramref name="destino"/>, cuyo formato decide la
    /// extensión. <see cref="ArchiveOptions.Contrasena"/> es la del origen; el resto de
    /// <paramref name="opciones"/> se aplica al archivo nuevo, que no se cifra. El origen solo se
    /// borra si se pide y no hubo errores.
    /// </summary>
    public async Task<ConvertResult> ConvertirAsync(string origen, string destino, ArchiveOptions opciones, bool borrarOriginal,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        if (string.Equals(Path.GetFullPath(origen), Path.GetFullPath(destino), StringComparison.Ordinal))
        {
            throw new DravoRioException("El origen y el destino de la conversion son el mismo archivo.");
        }

        var (lector, deteccion) = gestor.AbrirParaLeer(origen);
        // The new archive is built under a temporary name that keeps the destination's extension,
        // so an existing destination is only replaced by a finished conversion.
        var carpetaDestino = Path.GetDirectoryName(Path.GetFullPath(destino))!;
        var provisional = Path.Combine(carpetaDestino, $".dravorio-{Guid.NewGuid():N}-{Path.GetFileName(destino)}");
        var escritor = gestor.AbrirParaEscribir(provisional);
        var temporal = Directory.CreateTempSubdirectory("dravorio-convertir-").FullName;
        try
        {
            _registro.LogDebug("Extrayendo {Origen} en {Temporal}", origen, temporal);
            var extraido = await lector.ExtraerAsync(origen, temporal, new ExtractOptions
            {
                PoliticaDeSobrescritura = OverwritePolicy.Sobrescribir,
                Excluir = opciones.Excluir,
                Contrasena = opciones.Contrasena,
            }, progreso, ct).ConfigureAwait(false);

            var incidencias = new List<ArchiveIssue>(extraido.Incidencias);
            var fuentes = Directory.EnumerateFileSystemEntries(temporal).ToList();
            var entradas = 0;
            if (fuentes.Count > 0)
            {
                _registro.LogDebug("Creando {Destino}", destino);
                var agregado = await escritor.AgregarAsync(provisional, fuentes, opciones with
                {
                    Contrasena = null,
                    Excluir = [],
                    Incluir = [],
                    CarpetaBase = temporal,
                    ModoDeRutas = PathMode.Relativas,
                    Recursivo = true,
                    IncluirOcultos = true,
                }, progreso, ct).ConfigureAwait(false);
                incidencias.AddRange(agregado.Incidencias);
                entradas = agregado.EntradasAgregadas + agregado.EntradasActualizadas;
            }
            else
            {
                incidencias.Add(new ArchiveIssue(IssueSeverity.Error, "", "El origen no tiene nada que convertir."));
            }

            var hecho = File.Exists(provisional);
            if (hecho)
            {
                File.Move(provisional, destino, overwrite: true);
            }

            var resultado = new ConvertResult
            {
                Origen = Path.GetFullPath(origen),
                Destino = Path.GetFullPath(destino),
                FormatoOrigen = deteccion.Formato,
                FormatoDestino = hecho ? FormatDetector.Detectar(destino).Formato : escritor.Capacidades.Formato,
                Entradas = entradas,
                TamanoOrigen = new FileInfo(origen).Length,
                TamanoDestino = hecho ? new FileInfo(destino).Length : 0,
                Incidencias = incidencias,
            };

            if (borrarOriginal && hecho && !resultado.HuboErrores)
            {
                File.Delete(origen);
                resultado = resultado with { OriginalBorrado = true };
            }

            return resultado;
        }
        finally
        {
            Directory.Delete(temporal, recursive: true);
            File.Delete(provisional);
        }
    }
}
