using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Detection;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Formats.Comun;
using DravoRio.Core.Formats.Tar;
using DravoRio.Core.IO;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;
using DravoRio.Core.Util;

namespace DravoRio.Core.Formats.Flujos;

/// <summary>
/// Proveedor de los flujos comprimidos de un solo miembro: gzip, bzip2, xz, zstd y compress de
/// Unix. Si dentro hay un tar, todo el trabajo pasa al núcleo de tar con esa capa; si no, el
/// archivo es una sola entrada con el nombre del fichero sin la extensión de compresión.
/// </summary>
/// <remarks>
/// Solo se crean y editan tar comprimidos con gzip, bzip2 o zstd; xz y .Z se leen pero no se
/// escriben, porque no hay compresor para ellos.
/// </remarks>
public sealed class FlujoProvider : ArchiveProviderBase
{
    private readonly ILogger<FlujoProvider> _registro;

    public FlujoProvider(ILogger<FlujoProvider>? registro = null)
    {
        _registro = registro ?? NullLogger<FlujoProvider>.Instance;
    }

    public override ArchiveCapabilities Capacidades { get; } = new()
    {
        Formato = ArchiveFormat.Gzip,
        Nombre = "tar comprimido",
        // Only the tar layers with an encoder; the base PuedeCrearComo reads this list.
        Extensiones = [".tar.gz", ".tgz", ".tar.bz2", ".tbz2", ".tar.zst"],
        PuedeListar = true,
        PuedeExtraer = true,
        PuedeCrear = true,
        PuedeActualizar = true,
        PuedeEliminar = true,
        PuedeRenombrar = true,
        PuedeProbar = true,
        SoportaSolido = true,
        MetodosDeEscritura = [CompressionMethod.Deflate, CompressionMethod.Bzip2, CompressionMethod.Zstd],
    };

    public override bool Maneja(ArchiveFormat formato) => TarCompresionExterna.PuedeDescomprimir(formato);

    public override async IAsyncEnumerable<ArchiveEntry> ListarAsync(
        string rutaArchivo, ArchiveOptions opciones, [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        var incluir = GlobMatcher.Construir(opciones.Incluir);
        var excluir = GlobMatcher.Construir(opciones.Excluir);
        await foreach (var leida in LeerAsync(rutaArchivo, ct).ConfigureAwait(false))
        {
            if (!GlobMatcher.Seleccionada(leida.Datos.Ruta, incluir, excluir)) continue;
            yield return leida.Datos;
        }
    }

    public override Task<ArchiveInfo> ObtenerInformacionAsync(
        string rutaArchivo, ArchiveOptions opciones, CancellationToken ct = default)
    {
        var formato = Capa(rutaArchivo);
        if (DeteccionDeTarInterno.HayTarDentro(rutaArchivo, formato))
        {
            return TarNucleo.InformacionAsync(rutaArchivo, formato, formato, "tar." + Extension(formato), ct);
        }

        var suelta = Suelta(rutaArchivo, formato);
        var fisico = Volumenes.Tamano(rutaArchivo);
        return Task.FromResult(new ArchiveInfo
        {
            Ruta = Path.GetFullPath(rutaArchivo),
            Formato = formato,
            FormatoTexto = TarCompresionExterna.Nombre(formato),
            TamanoFisico = fisico,
            TotalArchivos = 1,
            TamanoTotalDescomprimido = suelta.Datos.Tamano,
            TamanoTotalComprimido = fisico,
            Metodos = [TarCompresionExterna.Nombre(formato)],
        });
    }

    public override Task<ExtractResult> ExtraerAsync(
        string rutaArchivo, string carpetaDestino, ExtractOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => ExtractorComun.ExtraerAsync(LeerAsync(rutaArchivo, ct), carpetaDestino, opciones,
            ResumenPrevio.Desconocido, progreso, _registro, ct);

    public override Task<TestResult> ProbarAsync(
        string rutaArchivo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => ProbadorComun.ProbarAsync(LeerAsync(rutaArchivo, ct), opciones, ResumenPrevio.Desconocido, progreso, ct);

    public override Task<AddResult> AgregarAsync(
        string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => TarNucleo.AgregarAsync(rutaArchivo, CapaDeTar(rutaArchivo), rutasOrigen, opciones, progreso, _registro, ct);

    public override Task<AddResult> ActualizarAsync(
        string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => TarNucleo.ActualizarAsync(rutaArchivo, CapaDeTar(rutaArchivo), rutasOrigen, opciones, progreso, _registro, ct);

    public override Task<AddResult> EliminarAsync(
        string rutaArchivo, IReadOnlyList<string> mascaras, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => TarNucleo.EliminarAsync(rutaArchivo, CapaDeTar(rutaArchivo), mascaras, opciones, progreso, _registro, ct);

    public override Task<AddResult> RenombrarAsync(
        string rutaArchivo, string nombreViejo, string nombreNuevo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => TarNucleo.RenombrarAsync(rutaArchivo, CapaDeTar(rutaArchivo), nombreViejo, nombreNuevo,
            opciones, progreso, _registro, ct);

    // The layer is judged by the bytes, never by the name.
    private static ArchiveFormat Capa(string ruta)
    {
        ArgumentException.ThrowIfNullOrEmpty(ruta);
        return FormatDetector.Detectar(ruta).Formato;
    }

    /// <summary>
    /// La capa de un tar que se va a escribir: la del nombre si el archivo es nuevo, la de sus
    /// bytes si ya existe. Un flujo sin tar dentro no se edita.
    /// </summary>
    private static ArchiveFormat CapaDeTar(string ruta)
    {
        ArgumentException.ThrowIfNullOrEmpty(ruta);
        if (!File.Exists(ruta) || new FileInfo(ruta).Length == 0)
        {
            var tipo = ExtensionCompuesta.Reconocer(ruta);
            if (tipo.ContieneTar) return tipo.Contenedor;
        }
        else
        {
            var formato = Capa(ruta);
            if (DeteccionDeTarInterno.HayTarDentro(ruta, formato)) return formato;
        }

        throw new UnsupportedFormatException(
            $"'{Path.GetFileName(ruta)}' es un solo fichero comprimido, no un tar: DravoRio no le anade ni " +
            "le quita entradas. Usa .tar.gz, .tar.bz2 o .tar.zst.") { Formato = Path.GetExtension(ruta) };
    }

    private static async IAsyncEnumerable<EntradaLeida> LeerAsync(
        string ruta, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var formato = Capa(ruta);
        if (DeteccionDeTarInterno.HayTarDentro(ruta, formato))
        {
            await foreach (var leida in TarNucleo.LeerAsync(ruta, formato, ct).ConfigureAwait(false))
            {
                yield return leida;
            }
        }
        else
        {
            yield return Suelta(ruta, formato);
        }
    }

    /// <summary>
    /// El contenido de un flujo sin tar como única entrada. Solo gzip anota el tamaño original, y
    /// módulo 2^32, así que el tamaño es siempre una estimación.
    /// </summary>
    private static EntradaLeida Suelta(string ruta, ArchiveFormat formato)
    {
        long tamano = 0;
        long fisico;
        using (var capa = TarNucleo.AbrirLectura(ruta))
        {
            fisico = capa.Length;
            if (formato == ArchiveFormat.Gzip && fisico >= 4)
            {
                // ISIZE: the last four bytes of the last member, little-endian.
                Span<byte> cola = stackalloc byte[4];
                capa.Seek(-4, SeekOrigin.End);
                capa.ReadExactly(cola);
                tamano = BinaryPrimitives.ReadUInt32LittleEndian(cola);
            }
        }

        var nombre = Path.GetFileName(ruta);
        var extension = "." + Extension(formato);
        nombre = nombre.Length > extension.Length && nombre.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            ? nombre[..^extension.Length]
            : Path.GetFileNameWithoutExtension(nombre);

        return new EntradaLeida
        {
            Datos = new ArchiveEntry
            {
                Ruta = nombre,
                Tamano = tamano,
                TamanoComprimido = fisico,
                TamanoComprimidoConocido = true,
                Metodo = TarCompresionExterna.Metodo(formato),
                MetodoTexto = TarCompresionExterna.Nombre(formato),
                FechaModificacion = File.GetLastWriteTimeUtc(ruta),
            },
            TamanoEsEstimado = true,
            Abrir = _ => Task.FromResult(TarNucleo.AbrirContenido(ruta, formato)),
        };
    }

    private static string Extension(ArchiveFormat formato) => formato switch
    {
        ArchiveFormat.Gzip => "gz",
        ArchiveFormat.Bzip2 => "bz2",
        ArchiveFormat.Xz => "xz",
        ArchiveFormat.Zstd => "zst",
        ArchiveFormat.CompressZ => "Z",
        _ => TarCompresionExterna.Nombre(formato),
    };
}
