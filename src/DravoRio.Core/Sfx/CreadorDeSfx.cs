using DravoRio.Core.Exceptions;
using DravoRio.Core.Options;

namespace DravoRio.Core.Sfx;

/// <summary>Crea autoextraibles: el extractor de la plataforma con el archivo y sus indicaciones anexados.</summary>
public static class CreadorDeSfx
{
    /// <summary>
    /// Cuenta las entradas del archivo y pone lo que falte: el titulo y la carpeta de destino
    /// toman el nombre del archivo sin su extension.
    /// </summary>
    public static async Task<SfxConfiguracion> CompletarConfiguracionAsync(
        SfxConfiguracion configuracion, string archivo, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(configuracion);
        var (proveedor, _) = new ArchiveManager().AbrirParaLeer(archivo);
        var entradas = 0;
        await foreach (var _ in proveedor.ListarAsync(archivo, new ArchiveOptions(), ct).ConfigureAwait(false))
            entradas++;

        var nombre = Path.GetFileNameWithoutExtension(archivo);
        return configuracion with
        {
            Titulo = string.IsNullOrWhiteSpace(configuracion.Titulo) ? nombre : configuracion.Titulo,
            CarpetaDestino = string.IsNullOrWhiteSpace(configuracion.CarpetaDestino) ? nombre : configuracion.CarpetaDestino,
            Entradas = entradas,
        };
    }

    /// <summary>Escribe el autoextraible: extractor, archivo y configuracion en un solo ejecutable.</summary>
    /// <exception cref="DravoRioException">no hay extractor publicado para la plataforma.</exception>
    public static async Task<ResultadoDeSfx> CrearAsync(OpcionesDeSfx opciones, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        var plataforma = opciones.Plataforma ?? LocalizadorDeStub.PlataformaActual;
        var stub = LocalizadorDeStub.Buscar(plataforma)
            ?? throw new DravoRioException(
                $"No hay un extractor publicado para {plataforma}, y sin el no se puede armar el autoextraible. " +
                $"Se publica una sola vez con: build/publicar-sfx.ps1 -Rid {plataforma}");
        if (!File.Exists(opciones.ArchivoComprimido))
            throw new DravoRioException($"No existe el archivo '{opciones.ArchivoComprimido}'.");
        // Writing over the archive itself would destroy it before it is copied in.
        if (string.Equals(Path.GetFullPath(opciones.RutaSalida), Path.GetFullPath(opciones.ArchivoComprimido),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new DravoRioException($"El autoextraible no puede llamarse igual que el archivo '{opciones.ArchivoComprimido}'.");
        // On Linux and macOS the executable has no extension, so "datos.zip" beside a folder "datos" collides.
        if (Directory.Exists(opciones.RutaSalida))
            throw new DravoRioException($"Ya hay una carpeta '{opciones.RutaSalida}': el autoextraible no puede ocupar su lugar.");

        // A failure halfway leaves no half-built executable behind.
        IconoDePe.Resultado? icono = null;
        long tamanoDelStub, tamanoDelArchivo;
        try
        {
            File.Copy(stub, opciones.RutaSalida, overwrite: true);
            tamanoDelStub = new FileInfo(opciones.RutaSalida).Length;

            // The icon goes into the copy before anything is appended; only Windows executables have one.
            if (opciones.RutaIcono is not null)
            {
                icono = LocalizadorDeStub.EsDeWindows(plataforma)
                    ? IconoDePe.Aplicar(opciones.RutaSalida, opciones.RutaIcono)
                    : new IconoDePe.Resultado(false, 0, 0, $"Los ejecutables de {plataforma} no llevan icono; solo los de Windows.");
            }

            var salida = new FileStream(opciones.RutaSalida, FileMode.Append, FileAccess.Write);
            await using (salida.ConfigureAwait(false))
            {
                var origen = File.OpenRead(opciones.ArchivoComprimido);
                await using (origen.ConfigureAwait(false))
                {
                    await origen.CopyToAsync(salida, ct).ConfigureAwait(false);
                    tamanoDelArchivo = origen.Length;
                }
                ColaDeSfx.Escribir(salida, Path.GetFileName(opciones.ArchivoComprimido),
                    opciones.Configuracion ?? new SfxConfiguracion(), tamanoDelArchivo);
            }
        }
        catch
        {
            File.Delete(opciones.RutaSalida);
            throw;
        }

        if (!OperatingSystem.IsWindows() && !LocalizadorDeStub.EsDeWindows(plataforma))
        {
            File.SetUnixFileMode(opciones.RutaSalida, File.GetUnixFileMode(opciones.RutaSalida)
                | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        }

        return new ResultadoDeSfx
        {
            Ruta = opciones.RutaSalida,
            TamanoTotal = new FileInfo(opciones.RutaSalida).Length,
            TamanoDelStub = tamanoDelStub,
            TamanoDelArchivo = tamanoDelArchivo,
            Icono = icono,
        };
    }
}
