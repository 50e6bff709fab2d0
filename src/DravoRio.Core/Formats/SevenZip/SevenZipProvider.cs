/*
 * Lists, inspects, extracts and tests 7z archives through SharpCompress, and edits them by writing
 * a whole new archive. Every read path opens the file with Abrir, walks entries with Entradas and
 * runs SharpCompress calls through Traducido, so data errors become the library's common
 * exceptions; EstaCifrado is handed over as a callback and only runs when an error needs it. Add,
 * update, delete, rename and comment changes each build a PlanDeEdicion and pass it to
 * ReescribirAsync. That method unpacks the kept entries to temporary files, appends the new ones,
 * writes a sibling file and moves it over the original. The archive comment is read straight from
 * the raw header bytes, and any password on a write is rejected.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Formats.Comun;
using DravoRio.Core.IO;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;
using DravoRio.Core.Util;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace DravoRio.Core.Formats.SevenZip;

/// <summary>
/// Proveedor del formato 7z. Lee con SharpCompress (solido y cifrado con contrasena incluidos) y
/// escribe con el escritor propio (<see cref="EscritorDeSieteZip"/>), sin cifrado.
/// Toda edicion reescribe el archivo en un temporal y luego lo sustituye.
/// </summary>
public sealed class SevenZipProvider : ArchiveProviderBase
{
    /// <summary>
    /// Format name handed to the error translators and set on the exception from NoCifra.
    /// </summary>
    private const string Formato = "7z";

    private readonly ILogger<SevenZipProvider> _registro;

    public SevenZipProvider(ILogger<SevenZipProvider>? registro = null)
    {
        // Falls back to a no-op logger, so the logging call in ReescribirAsync needs no null
        // check.
        _registro = registro ?? NullLogger<SevenZipProvider>.Instance;
    }

    /// <summary>
    /// MetodosDeEscritura comes from the same coder table that ReescribirAsync picks from with
    /// SieteZipCoders.Elegir, so an advertised method is one the writer can use.
    /// </summary>
    public override ArchiveCapabilities Capacidades { get; } = new()
    {
        Formato = ArchiveFormat.SevenZip,
        Nombre = "7z",
        Extensiones = [".7z"],
        PuedeListar = true,
        PuedeExtraer = true,
        PuedeCrear = true,
        PuedeActualizar = true,
        PuedeEliminar = true,
        PuedeRenombrar = true,
        PuedeProbar = true,
        // Encrypted archives are read; the writer has no AES coder.
        SoportaCifrado = true,
        SoportaVolumenes = false,
        SoportaSolido = true,
        SoportaComentarioDeArchivo = true,
        SoportaMultiplesHilos = true,
        MetodosDeEscritura = SieteZipCoders.MetodosDeEscritura,
    };

    // ── Lectura ─────────────────────────────────────────────────────────────

    public override async IAsyncEnumerable<ArchiveEntry> ListarAsync(
        string rutaArchivo, ArchiveOptions opciones, [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        ArgumentNullException.ThrowIfNull(opciones);

        var incluir = GlobMatcher.Construir(opciones.Incluir);
        var excluir = GlobMatcher.Construir(opciones.Excluir);

        // The archive is disposed when enumeration ends or is abandoned, because the using lives
        // inside the iterator.
        using var archivo = Abrir(rutaArchivo, opciones.Contrasena);
        foreach (var entrada in Entradas(archivo, rutaArchivo, opciones.Contrasena))
        {
            ct.ThrowIfCancellationRequested();
            var datos = EntradasDeSharpCompress.AEntrada(entrada);
            // Entries with an empty path are dropped before the include and exclude globs run.
            if (datos.Ruta.Length == 0 || !GlobMatcher.Seleccionada(datos.Ruta, incluir, excluir))
            {
                continue;
            }
            yield return datos;
        }

        // All the work above is synchronous; this await only gives the async iterator an await.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    public override Task<ArchiveInfo> ObtenerInformacionAsync(
        string rutaArchivo, ArchiveOptions opciones, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        ArgumentNullException.ThrowIfNull(opciones);

        using var archivo = Abrir(rutaArchivo, opciones.Contrasena);
        int archivos = 0, carpetas = 0;
        long descomprimido = 0, comprimido = 0;
        var cifrado = false;
        var metodos = new SortedSet<string>(StringComparer.Ordinal);

        foreach (var entrada in Entradas(archivo, rutaArchivo, opciones.Contrasena))
        {
            ct.ThrowIfCancellationRequested();
            var datos = EntradasDeSharpCompress.AEntrada(entrada);
            if (datos.EsDirectorio)
            {
                carpetas++;
                continue;
            }
            archivos++;
            descomprimido += datos.Tamano;
            // CompressedSize is summed separately from the entry data, because the fallback to the
            // physical size below depends on whether this total stays zero.
            comprimido += entrada.CompressedSize;
            cifrado |= datos.Cifrado;
            // Empty files carry no coder, so they name no method.
            if (datos.Tamano > 0)
            {
                // A non-empty entry with no method text still adds an empty string, so an unnamed
                // method shows up in the set; the SortedSet keeps the names distinct and
                // ordinal-sorted.
                metodos.Add(datos.MetodoTexto ?? "");
            }
        }

        // Solidity is read after the loop from the same open archive.
        var solido = EsSolido(archivo, rutaArchivo, opciones.Contrasena);
        var fisico = Volumenes.Tamano(rutaArchivo);
        return Task.FromResult(new ArchiveInfo
        {
            Ruta = Path.GetFullPath(rutaArchivo),
            Formato = ArchiveFormat.SevenZip,
            FormatoTexto = solido ? "7z (solido)" : "7z",
            TamanoFisico = fisico,
            TotalArchivos = archivos,
            TotalDirectorios = carpetas,
            TamanoTotalDescomprimido = descomprimido,
            // SharpCompress reports no packed size for 7z entries; the file size is then the closest figure.
            TamanoTotalComprimido = comprimido > 0 || descomprimido == 0 ? comprimido : fisico,
            Solido = solido,
            TieneEntradasCifradas = cifrado,
            Metodos = [.. metodos],
            Comentario = LeerComentario(rutaArchivo),
        });
    }

    public override Task<ExtractResult> ExtraerAsync(
        string rutaArchivo, string carpetaDestino, ExtractOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        // The enumerable and the summary are both lazy factories over the path, so each opens its
        // own archive instance.
        ArgumentNullException.ThrowIfNull(opciones);
        return ExtractorComun.ExtraerAsync(
            LeerParaExtraer(rutaArchivo, opciones.Contrasena, ct), carpetaDestino, opciones,
            Resumen(rutaArchivo, opciones.Contrasena), progreso, _registro, ct);
    }

    public override Task<TestResult> ProbarAsync(
        string rutaArchivo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        return ProbadorComun.ProbarAsync(
            LeerParaExtraer(rutaArchivo, opciones.Contrasena, ct), opciones,
            Resumen(rutaArchivo, opciones.Contrasena), progreso, ct);
    }

    /// <summary>
    /// Un 7z solido se lee de una pasada con el lector secuencial; uno no solido, entrada a entrada,
    /// que deja saltar sin descifrar las entradas que no se abren.
    /// </summary>
    private static IAsyncEnumerable<EntradaLeida> LeerParaExtraer(string rutaArchivo, string? contrasena, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        bool solido;
        // This archive is opened only to read IsSolid and is closed at once; the chosen iterator
        // reopens the file when enumeration starts.
        using (var archivo = Abrir(rutaArchivo, contrasena))
        {
            solido = EsSolido(archivo, rutaArchivo, contrasena);
        }
        return solido ? LeerDeUnaPasadaAsync(rutaArchivo, contrasena, ct) : LeerEntradaAEntradaAsync(rutaArchivo, contrasena, ct);
    }

    private static async IAsyncEnumerable<EntradaLeida> LeerDeUnaPasadaAsync(
        string rutaArchivo, string? contrasena, [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var archivo = Abrir(rutaArchivo, contrasena);
        // ExtractAllEntries yields a forward-only reader over the whole archive, so a solid block
        // is decompressed once instead of once per entry.
        using var lector = Traducido(archivo.ExtractAllEntries, rutaArchivo, contrasena);
        while (Traducido(lector.MoveToNextEntry, rutaArchivo, contrasena))
        {
            ct.ThrowIfCancellationRequested();
            var entrada = lector.Entry;
            var datos = ParaLeer(EntradasDeSharpCompress.AEntrada(entrada));
            if (datos.Ruta.Length == 0)
            {
                continue;
            }
            // The stream belongs to the reader's current entry: it has to be drained before moving on.
            yield return new EntradaLeida
            {
                Datos = datos,
                Abrir = entrada.IsDirectory
                    ? null
                    : _ => FlujoDe(lector.OpenEntryStream, datos, rutaArchivo, contrasena),
            };
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }

    private static async IAsyncEnumerable<EntradaLeida> LeerEntradaAEntradaAsync(
        string rutaArchivo, string? contrasena, [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var archivo = Abrir(rutaArchivo, contrasena);
        foreach (var entrada in Entradas(archivo, rutaArchivo, contrasena))
        {
            ct.ThrowIfCancellationRequested();
            var datos = ParaLeer(EntradasDeSharpCompress.AEntrada(entrada));
            if (datos.Ruta.Length == 0)
            {
                continue;
            }
            yield return new EntradaLeida
            {
                Datos = datos,
                Abrir = entrada.IsDirectory
                    ? null
                    : _ => FlujoDe(entrada.OpenEntryStream, datos, rutaArchivo, contrasena),
            };
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>El flujo de una entrada: en una cifrada, con contrasena dada, cualquier fallo de datos es la contrasena.</summary>
    private static Task<Stream> FlujoDe(Func<Stream> abrir, ArchiveEntry datos, string rutaArchivo, string? contrasena)
        => Task.FromResult(FlujoConErroresTraducidos.Envolver(
            Traducido(abrir, rutaArchivo, contrasena), datos.Ruta, datos.Cifrado && !string.IsNullOrEmpty(contrasena)));

    /// <summary>
    /// Un fichero vacio no lleva CRC en 7z, pero el de cero bytes es 0 y se comprueba sin mas; asi la prueba
    /// no avisa de que falta la suma de comprobacion.
    /// </summary>
    private static ArchiveEntry ParaLeer(ArchiveEntry datos)
        => datos.EsDirectorio || datos.Tamano > 0 ? datos : datos with { TieneCrc = true };

    private static ResumenPrevio Resumen(string rutaArchivo, string? contrasena)
        => EntradasDeSharpCompress.Resumir(() => Abrir(rutaArchivo, contrasena), a => Entradas(a, rutaArchivo, contrasena));

    private static SevenZipArchive Abrir(string rutaArchivo, string? contrasena)
        => Traducido(() => SevenZipArchive.Open(rutaArchivo, new ReaderOptions
        {
            Password = string.IsNullOrEmpty(contrasena) ? null : contrasena,
            LeaveStreamOpen = false,
        }), rutaArchivo, contrasena);

    private static IEnumerable<SevenZipArchiveEntry> Entradas(SevenZipArchive archivo, string rutaArchivo, string? contrasena)
        => ErroresDeSharpCompress.Recorrer(archivo.Entries, rutaArchivo, Formato, hayContrasena: !string.IsNullOrEmpty(contrasena),
            () => EstaCifrado(rutaArchivo));

    private static bool EsSolido(SevenZipArchive archivo, string rutaArchivo, string? contrasena)
        => Traducido(() => archivo.IsSolid, rutaArchivo, contrasena);

    /// <summary>Ejecuta una llamada a SharpCompress llevando sus fallos de datos a las excepciones comunes.</summary>
    private static T Traducido<T>(Func<T> llamada, string rutaArchivo, string? contrasena)
    {
        try
        {
            return llamada();
        }
        catch (Exception ex) when (ErroresDeDatos.EsDanoDeDatos(ex) && ex is not DravoRioException)
        {
            throw ErroresDeSharpCompress.Traducir(ex, rutaArchivo, Formato, hayContrasena: !string.IsNullOrEmpty(contrasena),
                () => EstaCifrado(rutaArchivo));
        }
    }

    /// <summary>
    /// Si el archivo cifra la cabecera o alguna entrada. 7z no comprueba la contrasena: con una equivocada, lo cifrado
    /// solo se ve danado.
    /// </summary>
    private static bool EstaCifrado(string rutaArchivo)
    {
        try
        {
            // A second, password-less open of the same file; it is used only when an error needs a
            // cause.
            using var archivo = Abrir(rutaArchivo, null);
            // Any stops at the first encrypted entry, so a large archive with an early encrypted
            // entry is not fully walked.
            return Entradas(archivo, rutaArchivo, null).Any(e => e.IsEncrypted);
        }
        catch (WrongPasswordException)
        {
            // Without a password only an encrypted header stops the listing.
            return true;
        }
        catch (ArchiveCorruptException)
        {
            // A file too damaged to list counts as not encrypted, so the caller reports damage
            // rather than a password problem.
            return false;
        }
    }

    /// <summary>
    /// El comentario que el escritor guarda en las propiedades del archivo (<see cref="SieteZipConstantes.IdComentario"/>).
    /// Solo una cabecera sin codificar lo puede llevar; cualquier otra cosa es que no hay comentario.
    /// </summary>
    private static string? LeerComentario(string rutaArchivo)
    {
        using var flujo = File.OpenRead(rutaArchivo);
        var firma = new byte[SieteZipConstantes.TamanoCabeceraDeFirma];
        if (flujo.ReadAtLeast(firma, firma.Length, throwOnEndOfStream: false) < firma.Length)
        {
            return null;
        }
        // In the 7z signature header, the offset and size of the next header sit at bytes 12 and
        // 20, as little-endian 64-bit values.
        var desplazamiento = BinaryPrimitives.ReadInt64LittleEndian(firma.AsSpan(12));
        var tamano = BinaryPrimitives.ReadInt64LittleEndian(firma.AsSpan(20));
        var inicio = SieteZipConstantes.TamanoCabeceraDeFirma + desplazamiento;
        // At least three bytes are needed for the two leading IDs and a terminator; the size must
        // also fit a byte array and end inside the file.
        if (tamano < 3 || desplazamiento < 0 || inicio + tamano > flujo.Length || tamano > int.MaxValue)
        {
            return null;
        }

        var cabecera = new byte[tamano];
        flujo.Position = inicio;
        flujo.ReadExactly(cabecera);
        // An encoded or packed header starts with a different ID, and any header without archive
        // properties first carries no comment here.
        if (cabecera[0] != SieteZipConstantes.IdCabecera || cabecera[1] != SieteZipConstantes.IdPropiedadesDelArchivo)
        {
            return null;
        }

        var posicion = 2;
        try
        {
            // Each property is a type byte, a 7z number giving its length, then that many bytes;
            // the walk stops at IdFin or at the end of the buffer.
            while (posicion < cabecera.Length && cabecera[posicion] != SieteZipConstantes.IdFin)
            {
                var tipo = cabecera[posicion++];
                // A length too large for int turns negative here and makes GetString or the index
                // fail, which the catches below turn into no comment.
                var longitud = (int)EscritorDeSieteZip.LeerNumero(cabecera, ref posicion);
                if (tipo == SieteZipConstantes.IdComentario)
                {
                    // The comment is stored as UTF-16 little-endian; trailing NUL characters are
                    // trimmed off.
                    return Encoding.Unicode.GetString(cabecera, posicion, longitud).TrimEnd('\0');
                }
                posicion += longitud;
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // A property running past the header is a damaged header, which the reader reports itself.
        }
        catch (IndexOutOfRangeException)
        {
        }
        return null;
    }

    // ── Escritura ───────────────────────────────────────────────────────────

    public override Task<AddResult> AgregarAsync(
        string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        // Adding replaces any entry of the same name, whatever its date.
        var plan = DecisionesDeEdicion.PlanificarActualizacion(
            new Dictionary<string, DateTimeOffset?>(), FileCollector.Recolectar(rutasOrigen, opciones, ct), UpdateMode.Agregar);
        return ReescribirAsync(rutaArchivo, plan, opciones, opciones.Comentario, progreso, ct);
    }

    public override async Task<AddResult> ActualizarAsync(
        string rutaArchivo, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        var candidatos = FileCollector.Recolectar(rutasOrigen, opciones, ct);
        // Uses the archive path comparer, so names the comparer treats as equal map to one key and
        // the last listed date wins.
        var existentes = new Dictionary<string, DateTimeOffset?>(Paths.ArchivePath.ComparadorDeRutas);
        if (Existe(rutaArchivo))
        {
            // Include and exclude filters are cleared so every existing entry is compared, not
            // just those matching the caller's masks.
            await foreach (var entrada in ListarAsync(rutaArchivo, opciones with { Incluir = [], Excluir = [] }, ct).ConfigureAwait(false))
            {
                existentes[entrada.Ruta] = entrada.FechaModificacion;
            }
        }
        var plan = DecisionesDeEdicion.PlanificarActualizacion(existentes, candidatos, opciones.ModoDeActualizacion);
        return await ReescribirAsync(rutaArchivo, plan, opciones, opciones.Comentario, progreso, ct).ConfigureAwait(false);
    }

    public override Task<AddResult> EliminarAsync(
        string rutaArchivo, IReadOnlyList<string> mascaras, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
        => ReescribirAsync(rutaArchivo, new PlanDeEdicion([], 0, DecisionesDeEdicion.ParaEliminar(mascaras)),
            opciones, null, progreso, ct);

    public override Task<AddResult> RenombrarAsync(
        string rutaArchivo, string nombreViejo, string nombreNuevo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null, CancellationToken ct = default)
    {
        // The names are checked before any file is touched, so a bad rename throws with the
        // archive unchanged.
        var (viejo, nuevo) = DecisionesDeEdicion.ComprobarRenombrado(nombreViejo, nombreNuevo);
        return ReescribirAsync(rutaArchivo, new PlanDeEdicion([], 0, DecisionesDeEdicion.ParaRenombrar(viejo, nuevo)),
            opciones, null, progreso, ct);
    }

    public override async Task EstablecerComentarioAsync(
        string rutaArchivo, string? comentario, ArchiveOptions opciones, CancellationToken ct = default)
        => await ReescribirAsync(rutaArchivo, new PlanDeEdicion([], 0, nombre => nombre), opciones,
            comentario ?? "", null, ct).ConfigureAwait(false);

    /// <summary>
    /// A zero-length file counts as missing, so the rewrite builds a fresh archive instead of
    /// trying to open it.
    /// </summary>
    private static bool Existe(string rutaArchivo) => File.Exists(rutaArchivo) && new FileInfo(rutaArchivo).Length > 0;

    /// <summary>
    /// Escribe el archivo resultante en un temporal junto al original: primero las entradas del archivo
    /// existente que el plan conserva (con el nombre que el plan les da), luego las nuevas; al final lo sustituye.
    /// <paramref name="comentario"/> nulo conserva el que hubiera y vacio lo quita.
    /// </summary>
    private async Task<AddResult> ReescribirAsync(
        string rutaArchivo, PlanDeEdicion plan, ArchiveOptions opciones, string? comentario,
        IProgress<ArchiveProgress>? progreso, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        ArgumentNullException.ThrowIfNull(opciones);
        if (!string.IsNullOrEmpty(opciones.Contrasena))
        {
            // Checked first, so a password fails before any temporary file or directory is made.
            throw NoCifra();
        }
        // The coder is chosen before the temporary directory exists, so an unusable method or
        // level leaves nothing behind.
        var coder = SieteZipCoders.Elegir(opciones.Metodo, opciones.Nivel);
        var rutaCompleta = Path.GetFullPath(rutaArchivo);
        var existe = Existe(rutaCompleta);

        var elementos = new List<ElementoDeSieteZip>();
        var solido = opciones.Solido;
        int conservadas = 0, cambiadas = 0;
        var temporal = Directory.CreateTempSubdirectory("dravorio-7z-");
        // The output sits in the same directory as the target so the final File.Move is a rename
        // on one volume; the GUID keeps concurrent rewrites apart and CreateNew refuses an
        // existing file.
        var salida = Path.Combine(Path.GetDirectoryName(rutaCompleta)!, $".{Path.GetFileName(rutaCompleta)}.{Guid.NewGuid():N}.tmp");
        try
        {
            if (existe)
            {
                // A null comment keeps the existing one; an empty string stays empty and so clears
                // it.
                comentario ??= LeerComentario(rutaCompleta);
                using (var archivo = Abrir(rutaCompleta, null))
                {
                    // An archive that is already solid stays solid even when the options ask for
                    // non-solid.
                    solido |= EsSolido(archivo, rutaCompleta, null);
                }

                // The kept entries are decompressed to temporary files, so the writer reads every
                // source from disk, in parallel if need be.
                await foreach (var leida in LeerParaExtraer(rutaCompleta, null, ct).ConfigureAwait(false))
                {
                    var datos = leida.Datos;
                    // Trailing slashes are trimmed, so a plan name for a directory compares equal
                    // to the stored path.
                    var nombre = plan.Decidir(datos.Ruta)?.TrimEnd('/');
                    if (nombre != datos.Ruta)
                    {
                        // Counts both renamed entries and entries the plan drops, since a null
                        // name also differs from the path.
                        cambiadas++;
                    }
                    if (nombre is null)
                    {
                        continue;
                    }
                    if (datos.Cifrado)
                    {
                        // Existing entries are read without a password, so an encrypted one cannot
                        // be copied and stops the whole rewrite.
                        throw NoCifra();
                    }

                    string? copia = null;
                    if (leida.Abrir is not null && datos.Tamano > 0)
                    {
                        // Copies are numbered by the kept-entry counter, which gives each a unique
                        // name inside the private temporary directory.
                        copia = Path.Combine(temporal.FullName, conservadas.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        var flujo = await leida.Abrir(ct).ConfigureAwait(false);
                        await using (flujo.ConfigureAwait(false))
                        await using (var destino = File.Create(copia))
                        {
                            await flujo.CopyToAsync(destino, ct).ConfigureAwait(false);
                        }
                    }
                    // Directories and empty files are still counted and kept, just with no copy on
                    // disk.
                    conservadas++;
                    elementos.Add(new ElementoDeSieteZip(nombre, datos.EsDirectorio, copia, datos.Tamano,
                        datos.FechaModificacion, AtributosLeidos(datos)));
                }
            }

            // New items follow the kept ones, so the existing order is preserved and additions
            // come last.
            elementos.AddRange(plan.AEscribir.Select(AElemento));

            ResultadoDeSieteZip resultado;
            await using (var destino = new FileStream(salida, FileMode.CreateNew, FileAccess.ReadWrite))
            {
                resultado = await EscritorDeSieteZip.EscribirAsync(destino, elementos, coder, solido,
                    Math.Max(1, opciones.Hilos ?? Environment.ProcessorCount), comentario, progreso, ct).ConfigureAwait(false);
            }
            // The original is replaced only after the writer has finished and the output stream is
            // closed; any earlier failure leaves it untouched.
            File.Move(salida, rutaCompleta, overwrite: true);
            _registro.LogDebug("7z {Ruta}: {Entradas} entradas en {Bloques} carpetas", rutaCompleta, resultado.Entradas, resultado.Bloques);

            return new AddResult
            {
                EntradasAgregadas = Math.Max(0, resultado.Entradas - conservadas - cambiadas),
                EntradasActualizadas = cambiadas,
                EntradasOmitidas = plan.Omitidas,
                BytesLeidos = resultado.BytesLeidos,
                BytesEscritos = resultado.BytesEscritos,
                Incidencias = resultado.Incidencias,
            };
        }
        finally
        {
            // After a successful move the output path no longer exists and File.Delete does
            // nothing; after a failure it removes the partial file.
            File.Delete(salida);
            temporal.Delete(recursive: true);
        }
    }

    /// <summary>Los atributos de una entrada de disco: los de Windows y, fuera de Windows, el modo de Unix.</summary>
    private static ElementoDeSieteZip AElemento(SourceItem item)
    {
        // The Windows attribute bits are masked, then the directory attribute is forced for
        // directories whatever the source reported.
        var atributos = (uint)item.Atributos & 0x37;
        if (item.EsDirectorio)
        {
            atributos |= SieteZipConstantes.AtributoDirectorio;
        }
        if (!OperatingSystem.IsWindows())
        {
            // These are the standard Unix file-type bits for a directory and a regular file.
            var tipo = item.EsDirectorio ? 0x4000u : 0x8000u;
            uint permisos;
            try
            {
                permisos = (uint)File.GetUnixFileMode(item.RutaFisica);
            }
            catch (IOException)
            {
                // A dangling link has no mode of its own; opening it fails later and is reported then.
                permisos = 0;
            }
            // The mode goes in the high 16 bits next to the extension flag. Example: a regular
            // file with mode 0644 (0x1A4) gives 0x81A4, stored as 0x81A40000.
            atributos |= SieteZipConstantes.AtributoExtensionUnix | ((tipo | permisos) << 16);
        }
        // Directories get no physical path, so the writer has nothing to read for them.
        return new ElementoDeSieteZip(item.RutaEnArchivo, item.EsDirectorio, item.EsDirectorio ? null : item.RutaFisica,
            item.Tamano, item.Modificacion, atributos);
    }

    /// <summary>Los atributos de una entrada leida, rehechos con lo que la entrada conserva.</summary>
    private static uint AtributosLeidos(ArchiveEntry datos)
    {
        // Unlike AElemento, the stored Windows attributes are kept unmasked and the stored Unix
        // mode is reused as read, so a kept entry carries the bits it already had.
        var atributos = (uint)(datos.AtributosWindows ?? 0);
        if (datos.EsDirectorio)
        {
            atributos |= SieteZipConstantes.AtributoDirectorio;
        }
        if (datos.ModoUnix is { } modo)
        {
            atributos |= SieteZipConstantes.AtributoExtensionUnix | ((uint)modo << 16);
        }
        return atributos;
    }

    /// <summary>
    /// Returned rather than thrown, so each caller throws it where the condition is found; Formato
    /// tells handlers which format refused.
    /// </summary>
    private static UnsupportedFormatException NoCifra()
        => new("DravoRio no cifra archivos 7z: no los crea con contrasena ni edita los que la tienen.") { Formato = Formato };
}
