/*
 * Routes archive requests to one of an ordered list of format providers, where the first provider
 * whose Maneja accepts a format wins. Reading requires the path to exist or to resolve through
 * IO.Volumenes.PrimeraParte, then picks the format by byte signature. Writing keeps the detected
 * format of an existing non-empty file and otherwise derives the container from the path's
 * extension. ExtensionesDeEscritura asks the same providers, so registering one changes both what
 * can be created and what error messages list.
 */
using Microsoft.Extensions.Logging;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Detection;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Formats.Arj;
using DravoRio.Core.Formats.Flujos;
using DravoRio.Core.Formats.Iso;
using DravoRio.Core.Formats.Rar;
using DravoRio.Core.Formats.SevenZip;
using DravoRio.Core.Formats.Tar;
using DravoRio.Core.Formats.Zip;

namespace DravoRio.Core;

/// <summary>
/// Fachada del Core: abre y crea archivos de cualquier formato sin que quien la usa
/// tenga que saber que clase implementa cada uno.
/// </summary>
public sealed class ArchiveManager
{
    /// <summary>
    /// Order matters: a format claimed by two providers goes to the earlier one, and Registrar only
    /// appends, so it never displaces a built-in provider for a format that provider already
    /// handles.
    /// </summary>
    private readonly List<IArchiveProvider> _proveedores;

    public ArchiveManager(ILoggerFactory? fabricaDeRegistro = null)
    {
        // NullLoggerFactory hands out loggers that discard everything, so every provider gets a
        // usable logger even when none is supplied.
        var fabrica = fabricaDeRegistro ?? Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;

        _proveedores = new List<IArchiveProvider>
        {
            new ZipProvider(fabrica.CreateLogger<ZipProvider>()),
            new TarProvider(fabrica.CreateLogger<TarProvider>()),
            new FlujoProvider(fabrica.CreateLogger<FlujoProvider>()),
            new SevenZipProvider(fabrica.CreateLogger<SevenZipProvider>()),
            new RarProvider(fabrica.CreateLogger<RarProvider>()),
            new IsoProvider(fabrica.CreateLogger<IsoProvider>()),
            new ArjProvider(fabrica.CreateLogger<ArjProvider>()),
        };
    }

    /// <summary>Los proveedores registrados, en el orden en que se consultan.</summary>
    public IReadOnlyList<IArchiveProvider> Proveedores => _proveedores;

    public void Registrar(IArchiveProvider proveedor)
    {
        ArgumentNullException.ThrowIfNull(proveedor);
        _proveedores.Add(proveedor);
    }

    /// <summary>
    /// Abre para leer. Si no existe, prueba con un volumen partido ('.001', '.part2.rar').
    /// </summary>
    public (IArchiveProvider Proveedor, FormatDetectionResult Deteccion) AbrirParaLeer(string rutaArchivo)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);

        // A path missing on disk is still accepted when PrimeraParte returns a first part for it,
        // so a split set opens by naming any of its volumes.
        var accesible = File.Exists(rutaArchivo) || IO.Volumenes.PrimeraParte(rutaArchivo) is not null;
        if (!accesible)
        {
            throw new DravoRioException($"No existe el archivo '{rutaArchivo}'.");
        }

        // Detection reads the content, so a renamed file still opens with the provider for what it
        // really is.
        var deteccion = FormatDetector.Detectar(rutaArchivo);
        if (!deteccion.Reconocido)
        {
            throw new UnsupportedFormatException(
                $"No se reconoce el formato de '{Path.GetFileName(rutaArchivo)}' por su firma de bytes.");
        }

        // A format can be recognised yet have no provider, which is reported with its description
        // rather than as unknown.
        var proveedor = _proveedores.FirstOrDefault(p => p.Maneja(deteccion.Formato));
        if (proveedor is null)
        {
            throw new UnsupportedFormatException(
                $"'{Path.GetFileName(rutaArchivo)}' es un archivo {deteccion.Descripcion}, " +
                "que DravoRio todavia no soporta.")
            {
                Formato = deteccion.Descripcion,
            };
        }

        return (proveedor, deteccion);
    }

    /// <summary>
    /// Abre para escribir. Elige el formato por la extension; si ya existe, respeta el suyo
    /// (asi ponerle un '.zip' a algo que es un 7z no lo convierte en zip).
    /// </summary>
    public IArchiveProvider AbrirParaEscribir(string rutaArchivo)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);

        // A zero-length file counts as new: it has no signature to detect, so it falls through to
        // the extension-based choice below.
        if (File.Exists(rutaArchivo) && new FileInfo(rutaArchivo).Length > 0)
        {
            // Si el archivo ya existe, se abre con quien lo reconoce de verdad
            // y no con el que diria la extension.
            var existente = AbrirParaLeer(rutaArchivo).Proveedor;
            // Some providers can read a format they cannot write, which blocks appending to such a
            // file.
            if (!existente.Capacidades.PuedeCrear)
            {
                throw new UnsupportedFormatException(
                    $"El formato {existente.Capacidades.Nombre} es de solo lectura en DravoRio.")
                {
                    Formato = existente.Capacidades.Nombre,
                };
            }

            return existente;
        }

        var tipo = ExtensionCompuesta.Reconocer(rutaArchivo);
        if (!tipo.Reconocido)
        {
            throw new UnsupportedFormatException(
                $"No se sabe que formato crear para '{Path.GetFileName(rutaArchivo)}'. " +
                $"Extensiones disponibles: {string.Join(", ", ExtensionesDeEscritura())}.");
        }

        var proveedor = _proveedores.FirstOrDefault(p => p.Maneja(tipo.Contenedor));
        // Three separate refusals: no provider, a provider that never creates, or one that creates
        // the container but not under this particular extension.
        if (proveedor is null || !proveedor.Capacidades.PuedeCrear || !proveedor.PuedeCrearComo("." + tipo.Extension))
        {
            // RAR and ISO get a fixed explanation; any other case lists the extensions that do
            // work.
            var razon = tipo.Contenedor switch
            {
                ArchiveFormat.Rar4 or ArchiveFormat.Rar5 =>
                    "DravoRio no crea archivos RAR: la licencia de UnRAR lo prohibe. Usa ZIP, 7z o tar.",
                ArchiveFormat.Iso =>
                    "DravoRio lee imagenes ISO pero no las crea: eso es cosa de un grabador de discos," +
                    " no de un compresor.",
                _ => $"DravoRio todavia no sabe crear archivos '{tipo.Extension}'. " +
                     $"Extensiones disponibles: {string.Join(", ", ExtensionesDeEscritura())}.",
            };
            throw new UnsupportedFormatException(razon) { Formato = tipo.Extension };
        }

        return proveedor;
    }

    public IReadOnlyList<string> ExtensionesDeEscritura()
    {
        return
        [
            .. ExtensionCompuesta.Extensiones
                .Where(ext =>
                {
                    // The "x" prefix turns a bare extension like ".zip" into a file name ("x.zip")
                    // so Reconocer parses it as it would a real path.
                    var tipo = ExtensionCompuesta.Reconocer("x" + ext);
                    var prov = _proveedores.FirstOrDefault(p => p.Maneja(tipo.Contenedor));
                    // Ordinal ordering below keeps the list identical regardless of the current
                    // culture.
                    return prov is not null && prov.PuedeCrearComo(ext);
                })
                .Order(StringComparer.Ordinal),
        ];
    }
}
