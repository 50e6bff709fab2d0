using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Formats.Comun;
using DravoRio.Core.IO;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;
using DravoRio.Core.Util;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace DravoRio.Core.Formats.Rar;

/// <summary>
/// Provider de <b>solo lectura</b> para <b>RAR 4</b> y <b>RAR 5</b>. Se apoya en SharpCompress, que lee ambas versiones y los
/// volúmenes multiparte; el conjunto se abre siempre por su primer volumen.
/// <para>
/// Lo que este provider <b>no hace</b>: <b>no crea</b> RAR (<see cref="AgregarAsync"/>, <see cref="ActualizarAsync"/> y
/// <see cref="EliminarAsync"/> lanzan <see cref="UnsupportedFormatException"/>). <see cref="ProbarAsync"/> recorre el archivo
/// como una extracción, sin escribir nada.
/// </para>
/// </summary>
public sealed class RarProvider : ArchiveProviderBase
{
    private readonly ILogger<RarProvider> _registro;

    // Lo que el provider declara: RAR solo se lista, se extrae y se prueba.
    public override ArchiveCapabilities Capacidades { get; } = new()
    {
        Formato = ArchiveFormat.Rar5,
        Nombre = "RAR",
        Extensiones = [ ".rar", ".r00", ".r01" ],
        PuedeListar = true,
        PuedeExtraer = true,
        PuedeCrear = false,
        PuedeActualizar = false,
        PuedeEliminar = false,
        PuedeRenombrar = false,
        PuedeProbar = true,
        SoportaCifrado = true,
        SoportaCifradoDeNombres = true,
        SoportaVolumenes = true,
        SoportaSolido = true,
        SoportaComentarioDeArchivo = true,
        SoportaMultiplesHilos = false,
        MetodosDeEscritura = [],
    };

    static readonly ArchiveFormat[] Atendidos =
        [ ArchiveFormat.Rar4, ArchiveFormat.Rar5 ];

    public RarProvider( ILogger<RarProvider>? registro = null )
    {
        _registro = registro ?? NullLogger<RarProvider>.Instance;
    }

    /// <summary>
    /// Both RAR 4 and RAR 5 are accepted here, even though Capacidades reports only Rar5 as the
    /// format.
    /// </summary>
    public override bool Maneja( ArchiveFormat formato ) =>
        Array.IndexOf( Atendidos, formato ) >= 0;

    public override async IAsyncEnumerable<ArchiveEntry> ListarAsync(
        string rutaArchivo,
        ArchiveOptions opciones,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default )
    {
        ArgumentException.ThrowIfNullOrEmpty( rutaArchivo );
        ArgumentNullException.ThrowIfNull( opciones );

        IReadOnlyList<GlobMatcher> incluir = GlobMatcher.Construir( opciones.Incluir );
        IReadOnlyList<GlobMatcher> excluir = GlobMatcher.Construir( opciones.Excluir );

        using RarArchive archivo = Abrir( rutaArchivo, opciones.Contrasena );
        foreach( RarArchiveEntry entrada in Entradas( archivo, rutaArchivo, opciones.Contrasena ) )
        {
            // Cancellation is checked once per entry, before that entry is yielded.
            ct.ThrowIfCancellationRequested();
            ArchiveEntry datos = EntradasDeSharpCompress.AEntrada( entrada );
            // Entries with an empty path are dropped before the include and exclude patterns are
            // applied, so a pattern can never select them.
            if( datos.Ruta.Length == 0 || !GlobMatcher.Seleccionada( datos.Ruta, incluir, excluir ) )
                continue;
            yield return datos;
        }

        // This await lets the method compile as an async iterator. All the real work is
        // synchronous.
        await Task.CompletedTask.ConfigureAwait( false );
    }

    /// <summary>
    /// Recorre las entradas del archivo traduciendo los fallos de SharpCompress que surjan durante el recorrido.
    /// </summary>
    private static IEnumerable<RarArchiveEntry> Entradas( RarArchive archivo, string rutaArchivo, string? contrasena ) =>
        ErroresDeSharpCompress.Recorrer( archivo.Entries, rutaArchivo, "RAR", hayContrasena: !string.IsNullOrEmpty( contrasena ) );

    /// <summary>
    /// Lee metadatos sin extraer nada: cuenta entradas, tamaños y métodos, lee la cabecera principal del primer
    /// volumen y suma el tamaño físico de todos los volumenes del conjunto.
    /// </summary>
    public override Task<ArchiveInfo> ObtenerInformacionAsync( string rutaArchivo, ArchiveOptions opciones, CancellationToken ct = default )
    {
        ArgumentException.ThrowIfNullOrEmpty( rutaArchivo );
        ArgumentNullException.ThrowIfNull( opciones );

        // The header and the physical size are taken from the first volume, whichever volume path
        // the caller passed.
        string primero = RarVolumenes.PrimerVolumen( rutaArchivo );

        using RarArchive archivo = Abrir( rutaArchivo, opciones.Contrasena );

        int totalArchivos = 0;
        int totalDirectorios = 0;
        long descomprimido = 0;
        long comprimido = 0;
        bool conCifrado = false;
        // Comparación ordinal de los nombres de método.
        var metodos = new SortedSet<string>( StringComparer.Ordinal );

        foreach( RarArchiveEntry entrada in Entradas( archivo, rutaArchivo, opciones.Contrasena ) )
        {
            ct.ThrowIfCancellationRequested();

            if( entrada.IsDirectory )
            {
                totalDirectorios++;
                continue;
            }

            totalArchivos++;
            // Sizes are summed in long, and only for files; directories are counted separately and
            // add no bytes.
            descomprimido += entrada.Size;
            comprimido += entrada.CompressedSize;
            conCifrado |= entrada.IsEncrypted;
            // The sorted set collapses repeated method names, so each method appears once, in
            // ordinal order.
            metodos.Add( EntradasDeSharpCompress.NombreDeMetodo( entrada.CompressionType ) );
        }

        bool multivolumen = archivo.IsMultipartVolume();
        // A single-file archive reports one volume without enumerating Volumes.
        int totalVolumenes = multivolumen ? archivo.Volumes.Count() : 1;

        // La cabecera principal se lee aparte, sobre el primer volumen: de ella salen la versión, lo sólido,
        // el cifrado de encabezados y el registro de recuperación.
        DatosDeCabeceraRar cabecera = RarCabeceraPrincipal.Leer( primero );

        return Task.FromResult( new ArchiveInfo
        {
            Ruta = Path.GetFullPath( primero ),
            Formato = cabecera.Reconocida ? cabecera.Version : ArchiveFormat.Rar4,
            FormatoTexto = Descripcion( archivo, cabecera ),
            TamanoFisico = TamanoDeTodosLosVolumenes( primero ),
            TotalArchivos = totalArchivos,
            TotalDirectorios = totalDirectorios,
            TamanoTotalDescomprimido = descomprimido,
            TamanoTotalComprimido = comprimido,
            Solido = archivo.IsSolid || cabecera.Solido,
            TieneEntradasCifradas = conCifrado || cabecera.EncabezadosCifrados,
            NombresCifrados = cabecera.EncabezadosCifrados,
            EsMultivolumen = multivolumen || cabecera.Multivolumen,
            TotalVolumenes = totalVolumenes,
            TieneRegistroDeRecuperacion = cabecera.ConRegistroDeRecuperacion,
            Metodos = [ .. metodos ],
        } );
    }

    public override Task<ExtractResult> ExtraerAsync(
        string rutaArchivo,
        string carpetaDestino,
        ExtractOptions opciones,
        IProgress<ArchiveProgress>? progreso = null,
        CancellationToken ct = default )
    {
        ArgumentNullException.ThrowIfNull( opciones );
        // Arguments are evaluated left to right, so an unreadable archive throws from
        // LeerParaExtraerAsync before Resumen gets the chance to return Desconocido.
        return ExtractorComun.ExtraerAsync(
            LeerParaExtraerAsync( rutaArchivo, opciones.Contrasena, ct ),
            carpetaDestino,
            opciones,
            Resumen( rutaArchivo, opciones.Contrasena ),
            progreso,
            _registro,
            ct );
    }

    public override Task<TestResult> ProbarAsync(
        string rutaArchivo,
        ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null,
        CancellationToken ct = default )
    {
        ArgumentNullException.ThrowIfNull( opciones );
        return ProbadorComun.ProbarAsync(
            LeerParaExtraerAsync( rutaArchivo, opciones.Contrasena, ct ),
            opciones,
            Resumen( rutaArchivo, opciones.Contrasena ),
            progreso,
            ct );
    }

    // No se crea RAR: la licencia de UnRAR solo permite extraerlos.
    public override Task<AddResult> AgregarAsync(
        string rutaArchivo,
        IReadOnlyList<string> rutasOrigen,
        ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null,
        CancellationToken ct = default ) =>
        throw NoSeCreaRar();

    public override Task<AddResult> ActualizarAsync(
        string rutaArchivo,
        IReadOnlyList<string> rutasOrigen,
        ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null,
        CancellationToken ct = default ) =>
        throw NoSeCreaRar();

    public override Task<AddResult> EliminarAsync(
        string rutaArchivo,
        IReadOnlyList<string> mascaras,
        ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso = null,
        CancellationToken ct = default ) =>
        throw NoSeCreaRar();

    private static UnsupportedFormatException NoSeCreaRar() =>
        new( "DravoRio no crea ni modifica archivos RAR: la licencia de UnRAR solo permite extraerlos. Para crear archivos usa ZIP, tar o 7z." )
        {
            Formato = "RAR",
        };

    // ── Lectura hacia el extractor común ────────────────────────────────────

    /// <summary>
    /// Entrega las entradas al extractor o al probador común, eligiendo la forma de lectura según el archivo sea sólido o no.
    /// </summary>
    static IAsyncEnumerable<EntradaLeida> LeerParaExtraerAsync( string rutaArchivo, string? contrasena, CancellationToken ct = default )
    {
        // This method is not an iterator, so the argument check and the solidity probe run as soon
        // as it is called. A damaged or locked archive therefore fails here, before the extractor
        // or tester starts, and before Resumen is evaluated.
        ArgumentException.ThrowIfNullOrEmpty( rutaArchivo );

        // Se decide sobre el archivo recién abierto, que se cierra antes de iterar: uno sólido se lee de una
        // sola pasada, uno no sólido entrada a entrada.
        bool solido;
        // The probe archive is disposed right away. The returned sequence is lazy and reopens the
        // archive itself, so keeping this one open would hold the volumes until the caller
        // finished.
        using( RarArchive archivo = Abrir( rutaArchivo, contrasena ) )
            solido = EsSolido( archivo, rutaArchivo, contrasena );

        // In a solid archive each entry depends on the data decompressed before it. Opening
        // entries one by one would mean decompressing again from the start, so solid archives take
        // the single forward pass instead.
        return solido ? LeerDeUnaPasadaAsync( rutaArchivo, contrasena, ct ) : LeerEntradaAEntradaAsync( rutaArchivo, contrasena, ct );
    }

    /// <summary>
    /// Consulta si el archivo es sólido; el fallo se traduce igual que el de leer.
    /// </summary>
    private static bool EsSolido( RarArchive archivo, string rutaArchivo, string? contrasena )
    {
        // Reading IsSolid can touch archive data, so a damaged header can throw here, just as it
        // can during enumeration.
        try
        {
            return archivo.IsSolid;
        }
        catch( Exception ex ) when( ErroresDeDatos.EsDanoDeDatos( ex ) )
        {
            // Only data-damage exceptions are translated; any other exception passes through
            // unchanged.
            throw ErroresDeSharpCompress.Traducir( ex, rutaArchivo, "RAR", hayContrasena: !string.IsNullOrEmpty( contrasena ) );
        }
    }

    /// <summary>
    /// Sólido: una sola pasada con el lector secuencial del archivo; cada entrada se abre desde el lector en su turno.
    /// </summary>
    static async IAsyncEnumerable<EntradaLeida> LeerDeUnaPasadaAsync( string rutaArchivo, string? contrasena,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default )
    {
        ArgumentException.ThrowIfNullOrEmpty( rutaArchivo );

        using RarArchive archivo = Abrir( rutaArchivo, contrasena );
        using IReader lector = AbrirLector( archivo, rutaArchivo, contrasena );
        // A failure while moving to the next entry is translated the same way as a failure while
        // reading it. That keeps the error the caller sees the same in both reading modes.
        while( Avanzar( lector, rutaArchivo, contrasena ) )
        {
            ct.ThrowIfCancellationRequested();
            IEntry entrada = lector.Entry;
            ArchiveEntry datos = EntradasDeSharpCompress.AEntrada( entrada );
            if( datos.Ruta.Length == 0 )
                continue;
            // The delegate reads whatever entry the reader is on when it is called. The consumer
            // must therefore open the stream before asking for the next item, or it gets the wrong
            // entry's data.
            yield return new EntradaLeida
            {
                Datos = datos,
                Abrir = entrada.IsDirectory
                    ? null
                    : _ => Task.FromResult<Stream>( FlujoConErroresTraducidos.Envolver( lector.OpenEntryStream(), datos.Ruta ) ),
            };
        }

        await Task.CompletedTask.ConfigureAwait( false );
    }

    /// <summary>
    /// No sólido: cada entrada se abre por su cuenta desde el archivo.
    /// </summary>
    static async IAsyncEnumerable<EntradaLeida> LeerEntradaAEntradaAsync( string rutaArchivo, string? contrasena,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default )
    {
        using RarArchive archivo = Abrir( rutaArchivo, contrasena );
        foreach( RarArchiveEntry entrada in Entradas( archivo, rutaArchivo, contrasena ) )
        {
            ct.ThrowIfCancellationRequested();
            ArchiveEntry datos = EntradasDeSharpCompress.AEntrada( entrada );
            if( datos.Ruta.Length == 0 )
                continue;
            yield return new EntradaLeida
            {
                Datos = datos,
                Abrir = entrada.IsDirectory
                    ? null
                    : _ => Task.FromResult<Stream>( FlujoConErroresTraducidos.Envolver( entrada.OpenEntryStream(), datos.Ruta ) ),
            };
        }

        await Task.CompletedTask.ConfigureAwait( false );
    }

    /// <summary>
    /// Abre el lector secuencial de todas las entradas, traduciendo el fallo igual que el de leer.
    /// </summary>
    private static IReader AbrirLector( RarArchive archivo, string rutaArchivo, string? contrasena )
    {
        try
        {
            return archivo.ExtractAllEntries();
        }
        catch( Exception ex ) when( ErroresDeDatos.EsDanoDeDatos( ex ) )
        {
            throw ErroresDeSharpCompress.Traducir( ex, rutaArchivo, "RAR", hayContrasena: !string.IsNullOrEmpty( contrasena ) );
        }
    }

    /// <summary>
    /// Avanza el lector a la siguiente entrada; se envuelve aparte del bucle para traducir el fallo del avance.
    /// </summary>
    private static bool Avanzar( IReader lector, string rutaArchivo, string? contrasena )
    {
        try
        {
            return lector.MoveToNextEntry();
        }
        catch( Exception ex ) when( ErroresDeDatos.EsDanoDeDatos( ex ) )
        {
            throw ErroresDeSharpCompress.Traducir( ex, rutaArchivo, "RAR", hayContrasena: !string.IsNullOrEmpty( contrasena ) );
        }
    }

    /// <summary>
    /// Cuenta las entradas y los bytes a escribir abriendo el archivo aparte; si no se puede leer, el resumen queda desconocido.
    /// </summary>
    private static ResumenPrevio Resumen( string rutaArchivo, string? contrasena )
    {
        try
        {
            using RarArchive archivo = Abrir( rutaArchivo, contrasena );
            int total = 0;
            long bytes = 0;
            foreach( RarArchiveEntry entrada in Entradas( archivo, rutaArchivo, contrasena ) )
            {
                // Directories count as entries but add no bytes. For example, files of 10, 20 and
                // 30 bytes plus one folder give a total of 4 and 60 bytes.
                total++;
                if( !entrada.IsDirectory )
                    bytes += entrada.Size;
            }
            return new ResumenPrevio( total, bytes );
        }
        catch( Exception ex ) when( ex is DravoRioException or IOException or InvalidDataException )
        {
            return ResumenPrevio.Desconocido;
        }
    }

    // ── Utilidades ──────────────────────────────────────────────────────────

    /// <summary>"RAR 5" / "RAR 4", más lo notable: lo sólido, los volúmenes, el registro de recuperación y los
    /// nombres cifrados.</summary>
    private static string Descripcion( RarArchive archivo, DatosDeCabeceraRar cabecera )
    {
        // A version other than 4 or 5 gives just "RAR".
        string raiz = cabecera.Version switch
        {
            ArchiveFormat.Rar4 => "RAR 4",
            ArchiveFormat.Rar5 => "RAR 5",
            _ => "RAR",
        };
        List<string> extras = new();
        if( archivo.IsSolid || cabecera.Solido )
            extras.Add( "solido" );
        if( archivo.IsMultipartVolume() )
            extras.Add( $"{archivo.Volumes.Count()} volumenes" );
        if( cabecera.ConRegistroDeRecuperacion )
            extras.Add( "con registro de recuperacion" );
        if( cabecera.EncabezadosCifrados )
            extras.Add( "nombres cifrados" );
        // Extras are joined in a fixed order, for example "RAR 5 (solido, 3 volumenes)".
        return extras.Count == 0 ? raiz : $"{raiz} ({string.Join( ", ", extras )})";
    }

    /// <summary>Suma el tamaño de todos los volúmenes del conjunto; los que no se puedan leer en disco se
    /// quedan sin sumar.</summary>
    private static long TamanoDeTodosLosVolumenes( string primero )
    {
        long bytes = 0;
        foreach( string volumen in RarVolumenes.Conjunto( primero ) )
        {
            try
            {
                // A missing volume throws FileNotFoundException, which is an IOException. It is
                // skipped, so the total can be smaller than the full set.
                bytes += new FileInfo( volumen ).Length;
            }
            catch( Exception ex ) when( ex is IOException or UnauthorizedAccessException )
            {
                // ausente o sin permiso: no aporta al tamaño físico
            }
        }
        return bytes;
    }

    /// <summary>
    /// Abre el primer volumen del conjunto. <c>LeaveStreamOpen = false</c> hace que disponer el
    /// <see cref="RarArchive"/> cierre también sus volúmenes.
    /// </summary>
    private static RarArchive Abrir( string rutaArchivo, string? contrasena )
    {
        // Siempre por el primer volumen, llegue la ruta por el volumen que llegue.
        string primero = RarVolumenes.PrimerVolumen( rutaArchivo );
        var opciones = new ReaderOptions
        {
            Password = string.IsNullOrEmpty( contrasena ) ? null : contrasena,
            LeaveStreamOpen = false,
        };

        try
        {
            // Because the stream is not left open, disposing the returned archive is what releases
            // every volume file, so every caller wraps it in using.
            return RarArchive.Open( primero, opciones );
        }
        catch( Exception ex ) when( ErroresDeDatos.EsDanoDeDatos( ex ) )
        {
            throw ErroresDeSharpCompress.Traducir( ex, primero, "RAR", hayContrasena: !string.IsNullOrEmpty( contrasena ) );
        }
    }
}
