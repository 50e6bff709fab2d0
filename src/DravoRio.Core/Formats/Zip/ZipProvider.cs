using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Formats.Comun;
using DravoRio.Core.IO;
using DravoRio.Core.Options;
using DravoRio.Core.Paths;
using DravoRio.Core.Progress;
using DravoRio.Core.Util;
using SharpCompress.Archives.Zip;
using SharpCompress.Readers;

namespace DravoRio.Core.Formats.Zip;

/// <summary>
/// Proveedor del formato ZIP. Lee con SharpCompress (incluidas las entradas cifradas con AES) y
/// escribe con su propio escritor: almacenado, deflate, bzip2 y lzma, AES-256 (AE-2) con
/// contrasena, comentario del archivo y volumenes partidos en <c>archivo.zip.001</c>, <c>.002</c>...
/// Las ediciones copian las entradas que se quedan sin descomprimirlas, a un temporal que despues
/// sustituye al archivo.
/// </summary>
public sealed class ZipProvider : ArchiveProviderBase
{
    private const string Formato = "ZIP";

    private readonly ILogger<ZipProvider> _registro;

    public ZipProvider(ILogger<ZipProvider>? registro = null)
    {
        _registro = registro ?? NullLogger<ZipProvider>.Instance;
    }

    public override ArchiveCapabilities Capacidades { get; } = new()
    {
        Formato = ArchiveFormat.Zip,
        Nombre = Formato,
        Extensiones = [".zip"],
        PuedeListar = true,
        PuedeExtraer = true,
        PuedeCrear = true,
        PuedeActualizar = true,
        PuedeEliminar = true,
        PuedeRenombrar = true,
        PuedeProbar = true,
        SoportaCifrado = true,
        // ZIP keeps names in clear text; only the data is encrypted.
        SoportaCifradoDeNombres = false,
        SoportaVolumenes = true,
        SoportaSolido = false,
        SoportaComentarioDeArchivo = true,
        SoportaMultiplesHilos = false,
        MetodosDeEscritura = [CompressionMethod.Almacenar, CompressionMethod.Deflate, CompressionMethod.Bzip2, CompressionMethod.Lzma],
    };

    public override async IAsyncEnumerable<ArchiveEntry> ListarAsync(
        string rutaArchivo, ArchiveOptions opciones, [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        ArgumentNullException.ThrowIfNull(opciones);

        var incluir = GlobMatcher.Construir(opciones.Incluir);
        var excluir = GlobMatcher.Construir(opciones.Excluir);
        await foreach (var leida in LeerAsync(rutaArchivo, opciones.Contrasena, ct).ConfigureAwait(false))
        {
            if (!GlobMatcher.Seleccionada(leida.Datos.Ruta, incluir, excluir)) continue;
            yield return leida.Datos;
        }
    }

    public override async Task<ArchiveInfo> ObtenerInformacionAsync(
        string rutaArchivo, ArchiveOptions opciones, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        ArgumentNullException.ThrowIfNull(opciones);

        int archivos = 0, carpetas = 0;
        long descomprimido = 0, comprimido = 0;
        var cifradas = false;
        var metodos = new SortedSet<string>(StringComparer.Ordinal);
        await foreach (var leida in LeerAsync(rutaArchivo, opciones.Contrasena, ct).ConfigureAwait(false))
        {
            var datos = leida.Datos;
            if (datos.EsDirectorio)
            {
                carpetas++;
                continue;
            }
            archivos++;
            descomprimido += datos.Tamano;
            comprimido += datos.TamanoComprimido;
            cifradas |= datos.Cifrado;
            metodos.Add(datos.MetodoTexto ?? "");
        }

        string? comentario = null;
        try
        {
            await using var flujo = Volumenes.AbrirLectura(rutaArchivo);
            comentario = EstructuraZip.Leer(flujo, rutaArchivo).Comentario;
        }
        catch (ArchiveCorruptException)
        {
            // A directory SharpCompress could read but this parser cannot (data ahead of the
            // archive, as in self-extractors) only loses the comment.
        }

        var partes = Volumenes.Partes(rutaArchivo);
        return new ArchiveInfo
        {
            Ruta = Path.GetFullPath(partes[0]),
            Formato = ArchiveFormat.Zip,
            FormatoTexto = partes.Count > 1 ? $"ZIP ({partes.Count} volumenes)" : Formato,
            TamanoFisico = Volumenes.Tamano(rutaArchivo),
            TotalArchivos = archivos,
            TotalDirectorios = carpetas,
            TamanoTotalDescomprimido = descomprimido,
            TamanoTotalComprimido = comprimido,
            TieneEntradasCifradas = cifradas,
            EsMultivolumen = partes.Count > 1,
            TotalVolumenes = partes.Count,
            Metodos = [.. metodos],
            Comentario = comentario,
        };
    }

    public override Task<ExtractResult> ExtraerAsync(
        string rutaArchivo, string carpetaDestino, ExtractOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        return ExtractorComun.ExtraerAsync(
            LeerAsync(rutaArchivo, opciones.Contrasena, ct), carpetaDestino, opciones,
            Resumen(rutaArchivo, opciones.Contrasena), progreso, _registro, ct);
    }

    public override Task<TestResult> ProbarAsync(
        string rutaArchivo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        return ProbadorComun.ProbarAsync(
            LeerAsync(rutaArchivo, opciones.Contrasena, ct), opciones,
            Resumen(rutaArchivo, opciones.Contrasena), progreso, ct);
    }

    /// <summary>Anade los origenes; una entrada con el mismo nombre se sustituye.</summary>
    public override Task<AddResult> AgregarAsync(
        string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        var plan = DecisionesDeEdicion.PlanificarActualizacion(
            new Dictionary<string, DateTimeOffset?>(), Recolectar(rutaArchivo, rutasOrigen, opciones, ct), UpdateMode.Agregar);
        return ReescribirAsync(rutaArchivo, opciones, plan.AEscribir, plan.Omitidas, plan.Decidir, false, null, progreso, ct);
    }

    /// <summary>Anade o sustituye segun <see cref="ArchiveOptions.ModoDeActualizacion"/>.</summary>
    public override async Task<AddResult> ActualizarAsync(
        string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        var nuevos = Recolectar(rutaArchivo, rutasOrigen, opciones, ct);
        var existentes = new Dictionary<string, DateTimeOffset?>(ArchivePath.ComparadorDeRutas);
        var existente = Existente(rutaArchivo);
        if (existente is not null)
        {
            await using var flujo = Volumenes.AbrirLectura(existente);
            foreach (var e in EstructuraZip.Leer(flujo, existente).Entradas)
            {
                existentes[e.Nombre.TrimEnd('/')] = e.Fecha;
            }
        }
        var plan = DecisionesDeEdicion.PlanificarActualizacion(existentes, nuevos, opciones.ModoDeActualizacion);
        return await ReescribirAsync(rutaArchivo, opciones, plan.AEscribir, plan.Omitidas, plan.Decidir, false, null,
            progreso, ct).ConfigureAwait(false);
    }

    public override Task<AddResult> EliminarAsync(
        string rutaArchivo, IReadOnlyList<string> mascaras, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        return ReescribirAsync(rutaArchivo, opciones, [], 0, DecisionesDeEdicion.ParaEliminar(mascaras), false, null,
            progreso, ct);
    }

    public override Task<AddResult> RenombrarAsync(
        string rutaArchivo, string nombreViejo, string nombreNuevo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        var (viejo, nuevo) = DecisionesDeEdicion.ComprobarRenombrado(nombreViejo, nombreNuevo);
        return ReescribirAsync(rutaArchivo, opciones, [], 0, DecisionesDeEdicion.ParaRenombrar(viejo, nuevo), false, null,
            progreso, ct);
    }

    /// <summary>Pone o quita (con <c>null</c> o vacio) el comentario del archivo, sin tocar las entradas.</summary>
    public override Task EstablecerComentarioAsync(
        string rutaArchivo, string? comentario, ArchiveOptions opciones, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        return ReescribirAsync(rutaArchivo, opciones, [], 0, nombre => nombre, true, comentario, null, ct);
    }

    // ── Lectura ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Las entradas del directorio central, cada una abierta por su cuenta desde el archivo (ZIP
    /// no es solido). Los volumenes se leen como un solo flujo.
    /// </summary>
    private static async IAsyncEnumerable<EntradaLeida> LeerAsync(
        string rutaArchivo, string? contrasena, [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        var hayContrasena = !string.IsNullOrEmpty(contrasena);

        using var archivo = Abrir(rutaArchivo, contrasena);
        Dictionary<string, (CompressionMethod Metodo, string Texto)>? bajoAes = null;
        foreach (var entrada in ErroresDeSharpCompress.Recorrer(archivo.Entries, rutaArchivo, Formato, hayContrasena))
        {
            ct.ThrowIfCancellationRequested();
            var datos = EntradasDeSharpCompress.AEntrada(entrada);
            if (datos.Ruta.Length == 0) continue;
            // SharpCompress reports AES entries (method 99) as unknown; the real method is in
            // their 0x9901 field.
            if (datos.Metodo == CompressionMethod.Desconocido
                && (bajoAes ??= MetodosBajoAes(rutaArchivo)).TryGetValue(datos.Ruta, out var real))
            {
                datos = datos with { Metodo = real.Metodo, MetodoTexto = real.Texto };
            }
            yield return new EntradaLeida
            {
                Datos = datos,
                Abrir = entrada.IsDirectory
                    ? null
                    : _ => Task.FromResult(AbrirDatos(entrada, datos.Ruta, rutaArchivo, hayContrasena)),
            };
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Abrir la entrada ya comprueba el verificador de la contrasena, asi que su fallo se traduce
    /// aqui, antes de que exista el envoltorio del flujo. SharpCompress da un verificador que no
    /// cuadra como error de formato ("bad password"); en una entrada cifrada abierta con contrasena
    /// aun no se ha leido nada mas, asi que ese error quiere decir que la contrasena no es correcta.
    /// </summary>
    private static Stream AbrirDatos(ZipArchiveEntry entrada, string ruta, string rutaArchivo, bool hayContrasena)
    {
        try
        {
            return FlujoConErroresTraducidos.Envolver(entrada.OpenEntryStream(), ruta);
        }
        catch (SharpCompress.Common.InvalidFormatException) when (hayContrasena && entrada.IsEncrypted)
        {
            throw new WrongPasswordException($"La contrasena del archivo {Formato} no es correcta.") { Entrada = ruta };
        }
        catch (Exception ex) when (ErroresDeDatos.EsDanoDeDatos(ex) && ex is not DravoRioException)
        {
            throw ErroresDeSharpCompress.Traducir(ex, rutaArchivo, Formato, hayContrasena);
        }
    }

    /// <summary>Metodo real y fuerza de cada entrada cifrada con AES, por su ruta.</summary>
    private static Dictionary<string, (CompressionMethod Metodo, string Texto)> MetodosBajoAes(string rutaArchivo)
    {
        var metodos = new Dictionary<string, (CompressionMethod, string)>(StringComparer.Ordinal);
        try
        {
            using var flujo = Volumenes.AbrirLectura(rutaArchivo);
            foreach (var e in EstructuraZip.Leer(flujo, rutaArchivo).Entradas)
            {
                var i = EstructuraZip.BuscarExtra(e.Extra, 0x9901);
                if (e.Metodo != 99 || i < 0 || i + 11 > e.Extra.Length) continue;
                var (metodo, nombre) = EstructuraZip.U16(e.Extra, i + 9) switch
                {
                    0 => (CompressionMethod.Almacenar, "Store"),
                    8 => (CompressionMethod.Deflate, "Deflate"),
                    12 => (CompressionMethod.Bzip2, "BZip2"),
                    14 => (CompressionMethod.Lzma, "LZMA"),
                    _ => (CompressionMethod.Desconocido, "Desconocido"),
                };
                // Strength 1, 2 and 3 are AES-128, AES-192 and AES-256.
                metodos[e.Nombre.Replace('\\', '/').TrimEnd('/')] = (metodo, $"AES-{64 + 64 * e.Extra[i + 8]} {nombre}");
            }
        }
        catch (Exception ex) when (ErroresDeDatos.EsDanoDeDatos(ex))
        {
            // A damaged directory shows up when SharpCompress reads it; the names stay as they are.
        }
        return metodos;
    }

    private static ZipArchive Abrir(string rutaArchivo, string? contrasena)
    {
        var flujo = Volumenes.AbrirLectura(rutaArchivo);
        try
        {
            return ZipArchive.Open(flujo, new ReaderOptions
            {
                Password = string.IsNullOrEmpty(contrasena) ? null : contrasena,
                LeaveStreamOpen = false,
            });
        }
        catch (Exception ex) when (ErroresDeDatos.EsDanoDeDatos(ex))
        {
            flujo.Dispose();
            throw ErroresDeSharpCompress.Traducir(ex, rutaArchivo, Formato, !string.IsNullOrEmpty(contrasena));
        }
    }

    private static ResumenPrevio Resumen(string rutaArchivo, string? contrasena)
        => EntradasDeSharpCompress.Resumir(() => Abrir(rutaArchivo, contrasena),
            a => ErroresDeSharpCompress.Recorrer(a.Entries, rutaArchivo, Formato, false));

    // ── Escritura ───────────────────────────────────────────────────────────

    /// <summary>El archivo (o primer volumen) que ya existe, o <c>null</c> si se crea de cero.</summary>
    private static string? Existente(string rutaArchivo)
    {
        // An empty file is treated as new, as ArchiveManager does when it picks the format.
        if (File.Exists(rutaArchivo)) return new FileInfo(rutaArchivo).Length > 0 ? rutaArchivo : null;
        return Volumenes.PrimeraParte(rutaArchivo);
    }

    private IReadOnlyList<SourceItem> Recolectar(
        string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones, CancellationToken ct)
    {
        if (opciones.Metodo is { } metodo && !Capacidades.MetodosDeEscritura.Contains(metodo))
        {
            throw new UnsupportedFormatException(
                $"DravoRio no escribe ZIP con {metodo}. Metodos disponibles: {string.Join(", ", Capacidades.MetodosDeEscritura)}.")
            { Formato = Formato };
        }
        // SharpCompress, the reader, only decrypts stored or deflated AES entries, so an archive
        // it could not read back is refused rather than written.
        if (!string.IsNullOrEmpty(opciones.Contrasena) && opciones.Nivel != DravonixCompressionLevel.Almacenar
            && opciones.Metodo is CompressionMethod.Bzip2 or CompressionMethod.Lzma)
        {
            throw new UnsupportedFormatException(
                $"Un ZIP con contrasena se escribe con deflate o almacenado; DravoRio no sabria leer {opciones.Metodo} cifrado con AES.")
            { Formato = Formato };
        }
        // The archive being written never goes inside itself, nor do its volumes.
        var propios = new HashSet<string>(Volumenes.Partes(rutaArchivo).Append(rutaArchivo).Select(Path.GetFullPath),
            ArchivePath.ComparadorDeRutas);
        return [.. FileCollector.Recolectar(rutasOrigen, opciones, ct).Where(i => !propios.Contains(i.RutaFisica))];
    }

    /// <summary>
    /// Escribe el archivo nuevo en un temporal: primero las entradas del original que
    /// <paramref name="decidir"/> conserva (copiadas sin recomprimir, con el nombre que devuelve),
    /// despues <paramref name="nuevos"/>; luego sustituye al original o lo parte en volumenes.
    /// </summary>
    private async Task<AddResult> ReescribirAsync(
        string rutaArchivo, ArchiveOptions opciones, IReadOnlyList<SourceItem> nuevos, int omitidas,
        Func<string, string?> decidir, bool comentarioExplicito, string? comentario,
        IProgress<ArchiveProgress>? progreso, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        var existente = Existente(rutaArchivo);
        IReadOnlyList<string> partesViejas = existente is null ? [] : Volumenes.Partes(existente);
        // An edited split archive keeps the size of its parts unless a new one is asked for.
        var tamanoVolumen = opciones.TamanoVolumen ?? (partesViejas.Count > 1 ? new FileInfo(partesViejas[0]).Length : null);
        var destino = Path.GetFullPath(partesViejas.Count > 1 ? partesViejas[0][..^4] : rutaArchivo);
        var temporal = Path.Combine(Path.GetDirectoryName(destino)!, $".{Path.GetFileName(destino)}.{Guid.NewGuid():N}.tmp");

        var nombresNuevos = new HashSet<string>(nuevos.Select(n => n.RutaEnArchivo), ArchivePath.ComparadorDeRutas);
        int reemplazadas = 0, cambiadas = 0;
        long leidos = 0;
        var reloj = System.Diagnostics.Stopwatch.StartNew();
        var esperados = nuevos.Sum(n => n.Tamano);
        try
        {
            await using (var salida = new FileStream(temporal, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            {
                var escritor = new EscritorZip(salida);
                var comentarioFinal = comentarioExplicito ? comentario : opciones.Comentario;
                if (existente is not null)
                {
                    await using var origen = Volumenes.AbrirLectura(existente);
                    var directorio = EstructuraZip.Leer(origen, existente);
                    if (!comentarioExplicito) comentarioFinal ??= directorio.Comentario;
                    foreach (var entrada in directorio.Entradas)
                    {
                        ct.ThrowIfCancellationRequested();
                        var nombre = entrada.Nombre;
                        var decidido = decidir(nombre);
                        if (decidido is null)
                        {
                            // Dropped because a new entry takes its place, or deleted.
                            if (nombresNuevos.Contains(nombre.TrimEnd('/'))) reemplazadas++;
                            else cambiadas++;
                            continue;
                        }
                        if (decidido != nombre) cambiadas++;
                        await escritor.CopiarAsync(origen, entrada, decidido == nombre ? null : decidido, ct).ConfigureAwait(false);
                    }
                }

                var procesadas = 0;
                foreach (var item in nuevos)
                {
                    ct.ThrowIfCancellationRequested();
                    progreso?.Report(new ArchiveProgress
                    {
                        Fase = ArchivePhase.Comprimiendo, EntradaActual = item.RutaEnArchivo,
                        TotalBytesEntrada = item.Tamano, BytesTotales = leidos, TotalBytesEsperados = esperados,
                        EntradasProcesadas = procesadas++, TotalEntradas = nuevos.Count, Transcurrido = reloj.Elapsed,
                    });
                    if (item.EsDirectorio) escritor.EscribirCarpeta(item, item.RutaEnArchivo);
                    else leidos += await escritor.EscribirArchivoAsync(item, item.RutaEnArchivo,
                        opciones.Metodo ?? CompressionMethod.Deflate, opciones.Nivel, opciones.Contrasena, ct).ConfigureAwait(false);
                }
                escritor.Terminar(comentarioFinal);
            }
        }
        catch
        {
            File.Delete(temporal);
            throw;
        }
        // From here on the temporary file is the only full copy, so a failure leaves it on disk.
        Publicar(temporal, destino, partesViejas, tamanoVolumen);

        _registro.LogDebug("ZIP {Ruta} reescrito: {Nuevas} nuevas, {Cambiadas} cambiadas", destino, nuevos.Count, cambiadas);
        return new AddResult
        {
            EntradasAgregadas = nuevos.Count - reemplazadas,
            EntradasActualizadas = reemplazadas + cambiadas,
            EntradasOmitidas = omitidas,
            BytesLeidos = leidos,
            BytesEscritos = Volumenes.Tamano(tamanoVolumen > 0 ? destino + ".001" : destino),
        };
    }

    /// <summary>
    /// Pone el temporal en su sitio: lo mueve sobre el archivo o, con tamano de volumen, lo parte
    /// en <c>.001</c>, <c>.002</c>... Las partes o el archivo anteriores se borran.
    /// </summary>
    private static void Publicar(string temporal, string destino, IReadOnlyList<string> partesViejas, long? tamanoVolumen)
    {
        foreach (var parte in partesViejas.Where(p => !string.Equals(Path.GetFullPath(p), destino, StringComparison.Ordinal)))
        {
            File.Delete(parte);
        }
        if (tamanoVolumen is not > 0)
        {
            File.Move(temporal, destino, overwrite: true);
            return;
        }

        File.Delete(destino);
        using (var fuente = new FileStream(temporal, FileMode.Open, FileAccess.Read))
        {
            var buffer = new byte[81920];
            for (var numero = 1; numero == 1 || fuente.Position < fuente.Length; numero++)
            {
                using var parte = new FileStream($"{destino}.{numero:D3}", FileMode.Create, FileAccess.Write);
                for (long quedan = tamanoVolumen.Value; quedan > 0;)
                {
                    var n = fuente.Read(buffer, 0, (int)Math.Min(buffer.Length, quedan));
                    if (n == 0) break;
                    parte.Write(buffer, 0, n);
                    quedan -= n;
                }
            }
        }
        File.Delete(temporal);
    }
}
