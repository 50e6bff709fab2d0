using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoRio.App.Idiomas;
using DravoRio.App.Servicios;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;

namespace DravoRio.App.VistaModelos;

/// <summary>Lo que muestra la ventana principal y lo que se puede hacer con ella.</summary>
public sealed partial class VentanaPrincipalViewModel : ObservableObject
{
    private readonly IServicioDeArchivos _archivos;
    private readonly IServicioDeDialogos _dialogos;
    private readonly IServicioDeVentanas? _ventanas;

    public VentanaPrincipalViewModel(
        IServicioDeArchivos archivos,
        IServicioDeDialogos dialogos,
        IServicioDeVentanas? ventanas = null)
    {
        // Files and dialogs are required. The window service may be absent, and only the wizard
        // depends on it.
        _archivos = archivos ?? throw new ArgumentNullException(nameof(archivos));
        _dialogos = dialogos ?? throw new ArgumentNullException(nameof(dialogos));
        _ventanas = ventanas;

        // Mientras no haya nada abierto, el árbol tiene una raíz de relleno
        Raiz = new NodoDeCarpeta(T.SinArchivo, string.Empty);
        Arbol = [Raiz];

        // Los diálogos nativos llevan sus botones y su título en el idioma de la interfaz
        _dialogos.UsarTextos(T);
    }

    #region Estado

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Titulo), nameof(NombreDelArchivo), nameof(HayArchivo))]
    private string? _rutaDelArchivo;

    [ObservableProperty]
    private string _mensajeDeEstado = IdiomasDeDravoRio.TextosDe(IdiomasDeDravoRio.DelSistema()).MensajeInicial;

    [ObservableProperty]
    private bool _ocupado;

    /// <summary>Contraseña con la que se abre el archivo, si hubo que pedirla.</summary>
    [ObservableProperty]
    private string? _contrasena;

    [ObservableProperty]
    private ArchiveInfo? _informacion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Buscando))]
    private string _filtro = string.Empty;

    /// <summary>Carpeta cuyo contenido se muestra ahora mismo.</summary>
    [ObservableProperty]
    private NodoDeCarpeta? _carpetaSeleccionada;

    [ObservableProperty]
    private EntradaViewModel? _entradaSeleccionada;

    /// <summary>Resultado de haber probado la integridad, una vez hecho.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Distintivo))]
    private string? _resultadoDeLaPrueba;

    /// <summary>Árbol de carpetas tal como lo pinta el panel de árbol: la raíz y sus hijos.</summary>
    public System.Collections.ObjectModel.ObservableCollection<NodoDeCarpeta> Arbol { get; private set; }

    /// <summary>
    /// Nodo raíz del árbol. El archivo puede no tener carpetas y aun así tener entradas en la
    /// raíz, así que la lista nunca se recibe vacía: siempre hay un nodo del que colgar lo que
    /// toque.
    /// </summary>
    public NodoDeCarpeta Raiz { get; private set; }

    /// <summary>Entradas de la carpeta seleccionada —o, buscando, de todo el archivo— ordenadas.</summary>
    public System.Collections.ObjectModel.ObservableCollection<EntradaViewModel> Entradas { get; } = [];

    /// <summary>Las marcadas con la casilla de cada fila.</summary>
    public System.Collections.ObjectModel.ObservableCollection<EntradaViewModel> Seleccionadas { get; } = [];

    /// <summary>Migas de pan para subir el camino.</summary>
    public System.Collections.ObjectModel.ObservableCollection<MigaDePan> Migas { get; } = [];

    /// <summary>Entradas del archivo abierto, planas, tal como las dio el motor. De ellas salen
    /// las que se muestran, sin releer nada al pintar.</summary>
    private IReadOnlyList<ArchiveEntry> _todas = [];

    /// <summary>Columna por la que ordenamos la vista.</summary>
    [ObservableProperty]
    private string _columnaDeOrden = "Nombre";

    [ObservableProperty]
    private bool _ordenAscendente = true;

    /// <summary>
    /// Lo que va diciendo el panel de detalles del archivo abierto, ya escrito en el idioma
    /// de la interfaz.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<string> DetallesDelArchivo { get; } = [];

    /// <summary>El idioma que se está usando ahora mismo.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(T))]
    private Idioma _idioma = IdiomasDeDravoRio.DelSistema();

    /// <summary>Los textos del idioma de la interfaz.</summary>
    public Textos T { get; private set; } = IdiomasDeDravoRio.TextosDe(IdiomasDeDravoRio.DelSistema());

    /// <summary>Lo que ha añadido el usuario.</summary>
    public System.Collections.ObjectModel.ObservableCollection<FavoritoViewModel> Favoritos { get; } = [];

    /// <summary>Se muestra cuando todavía no se ha añadido ninguno.</summary>
    public static string AvisoDeFavoritos => "(todavia no hay ninguno)";

    /// <summary>Los temas entre los que se puede cambiar, para el menú.</summary>
    public IReadOnlyList<TemaDeColor> Temas => TemasDeDravoRio.Todos;

    /// <summary>El tema que se está usando ahora mismo.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NombreDelTema))]
    private TemaDeColor _tema = TemasDeDravoRio.PorOmision;

    public string NombreDelTema => "Tema: " + Tema.Nombre;

    /// <summary>
    /// Para marcar en el menú cuál es el que está puesto. Es solo para que se note en
    /// pantalla: que la interfaz lo siga lo hacen los recursos, no este booleano.
    /// </summary>
    public bool TemaOscuro => Tema.EsOscuro;

    /// <summary>
    /// TemaOscuro is computed from Tema and has no notification of its own.
    /// </summary>
    partial void OnTemaChanged(TemaDeColor value) => OnPropertyChanged(nameof(TemaOscuro));

    [RelayCommand]
    private void ElegirTema(TemaDeColor tema) => Tema = TemasDeDravoRio.Buscar(tema.Clave);

    /// <summary>El atajo de teclado reparte: pasa al tema que toca según el actual.</summary>
    [RelayCommand]
    private void CambiarTema()
    {
        int donde = Temas.ToList().FindIndex(t => string.Equals(t.Clave, Tema.Clave, StringComparison.Ordinal));
        // This wraps from the last theme to the first. If the current key is not in the list,
        // FindIndex gives -1, so the first theme is chosen. It relies on Temas holding at least
        // one theme.
        Tema = Temas[(donde + 1) % Temas.Count];
    }

    #endregion

    #region Vista

    /// <summary>Se recalcula al cambiar cualquier cosa que cambie qué se muestra.</summary>
    public bool Buscando => Filtro.Length > 0;

    /// <summary>
    /// Both a null and an empty path mean that no archive is open.
    /// </summary>
    public bool HayArchivo => RutaDelArchivo is { Length: > 0 };

    /// <summary>Título de la ventana, con el nombre del archivo si hay uno abierto.</summary>
    public string Titulo => HayArchivo
        ? $"{Path.GetFileName(RutaDelArchivo)} - DravoRio"
        : "DravoRio";

    public string NombreDelArchivo => HayArchivo ? Path.GetFileName(RutaDelArchivo!) : string.Empty;

    /// <summary>La cultura con la que se escriben cifras y fechas: la del sistema.</summary>
    private static System.Globalization.CultureInfo Cultura => System.Globalization.CultureInfo.CurrentCulture;

    public string Recuento => Informacion is null
        ? string.Empty
        : string.Format(Cultura, T.RecuentoFormato, Informacion.TotalArchivos, Informacion.TotalDirectorios);

    public string Totales => Informacion is null
        ? string.Empty
        : string.Format(Cultura, T.TotalesFormato,
            Formato.Tamano(Informacion.TamanoTotalDescomprimido),
            Formato.Tamano(Informacion.TamanoFisico),
            Formato.Ratio(Informacion.Ratio));

    public string Seleccion
    {
        get
        {
            if (Seleccionadas.Count == 0) return string.Empty;

            // Rows without an Entrada count as 0 bytes in the total.
            long total = Seleccionadas.Sum(e => e.Entrada?.Tamano ?? 0);
            return string.Format(Cultura, T.SeleccionFormato, Seleccionadas.Count, Formato.Tamano(total));
        }
    }

    /// <summary>Formato, cifrado y, si se ha probado, el resultado de la prueba.</summary>
    public string Distintivo
    {
        get
        {
            if (Informacion is null) return string.Empty;

            List<string> piezas = [Informacion.FormatoTexto];
            if (Informacion.TieneEntradasCifradas)
                piezas.Add(Informacion.NombresCifrados ? T.CifradoConNombres : T.Cifrado);

            if (ResultadoDeLaPrueba is { Length: > 0 } resultado)
                piezas.Add(resultado);

            // Parts are joined with a middle dot: the format, then the encryption, then the test
            // result when there is one.
            return string.Join(" · ", piezas);
        }
    }

    #endregion

    #region Apertura

    [RelayCommand]
    private async Task AbrirAsync()
    {
        string? ruta = await _dialogos.AbrirArchivoAsync(T.AbrirArchivoComprimido, FiltrosDeLectura());
        if (ruta is not null) await CargarAsync(ruta);
    }

    /// <summary>Abre un archivo y rellena el árbol y el listado con lo que trae.</summary>
    public async Task CargarAsync(string ruta)
    {
        await EjecutarAsync(string.Format(Cultura, T.Abriendo, Path.GetFileName(ruta)), async ct =>
        {
            // Both reads finish before any state is touched, so if either throws, the previously
            // opened archive stays fully shown.
            IReadOnlyList<ArchiveEntry> entradas = await _archivos.ListarAsync(ruta, Contrasena, ct);
            ArchiveInfo info = await _archivos.InformacionAsync(ruta, Contrasena, ct);

            // _todas must be set before CarpetaSeleccionada changes, because that setter calls
            // RefrescarLista, which reads _todas.
            _todas = entradas;
            RutaDelArchivo = ruta;
            Informacion = info;

            Raiz = NodoDeCarpeta.Construir(entradas, Path.GetFileName(ruta));
            Arbol = [Raiz];
            // Arbol and Raiz have private setters with no notification of their own, so each
            // replacement is announced by hand.
            OnPropertyChanged(nameof(Arbol));
            OnPropertyChanged(nameof(Raiz));
            OnPropertyChanged(nameof(Distintivo));

            // The previous test result belonged to another archive and must not stay in
            // Distintivo.
            ResultadoDeLaPrueba = null;
            RellenarDetalles(info);
            OnPropertyChanged(nameof(Recuento));
            OnPropertyChanged(nameof(Totales));
            OnPropertyChanged(nameof(Distintivo));

            // The path is expanded before selecting, so the tree shows the folder the list is
            // showing.
            NodoDeCarpeta primera = PrimeraCarpetaConContenido(Raiz);
            primera.DesplegarElCamino();
            CarpetaSeleccionada = primera;

            return string.Format(Cultura, T.EntradasLeidas, entradas.Count);
        });
    }

    /// <summary>
    /// La carpeta con la que el explorador abre el archivo: la más honda por la que todo el
    /// contenido cuelga de un único arranque. Si en la raíz hay un solo directorio y no hay
    /// nada más, el archivo no empieza de verdad hasta dentro de él, y mostrar la raíz vacía
    /// sería mentir.
    /// </summary>
    private static NodoDeCarpeta PrimeraCarpetaConContenido(NodoDeCarpeta desde)
    {
        NodoDeCarpeta donde = desde;
        // The loop descends only while a node has exactly one child and its Archivos equals that
        // child's, so nothing besides that child adds to it. It stops at the first node with zero
        // or several children, so it always ends at a leaf at the latest.
        while (donde.Hijos.Count == 1 && donde.Archivos == donde.Hijos[0].Archivos)
            donde = donde.Hijos[0];

        return donde;
    }

    /// <summary>
    /// Cambia la columna de orden; si ya era esa, da la vuelta el sentido.
    /// </summary>
    [RelayCommand]
    private void OrdenarPor(string? columna)
    {
        // An empty or null column name changes nothing.
        if (string.IsNullOrEmpty(columna)) return;

        // Clicking the current column flips the direction. A new column always starts ascending.
        if (string.Equals(columna, ColumnaDeOrden, StringComparison.Ordinal))
            OrdenAscendente = !OrdenAscendente;
        else
        {
            ColumnaDeOrden = columna;
            OrdenAscendente = true;
        }

        // Neither sort property refreshes the list by itself, so it is rebuilt here.
        RefrescarLista();
    }

    private IEnumerable<EntradaViewModel> Ordenar(IEnumerable<EntradaViewModel> entradas)
    {
        // Keys are boxed into object and compared with the default comparer, which works because
        // each column produces one key type. A null FechaModificacion sorts first when ascending
        // and last when descending.
        Func<EntradaViewModel, object?> clave = ColumnaDeOrden switch
        {
            "Tamano" => e => e.Entrada?.Tamano ?? 0,
            "TamanoComprimido" => e => e.Entrada?.TamanoComprimido ?? 0,
            "Ratio" => e => e.Entrada?.Ratio ?? 0,
            "FechaModificacion" => e => e.Entrada?.FechaModificacion,
            "Crc32" => e => e.Crc,
            _ => e => e.Nombre,
        };

        // Names use the current culture ignoring case, so "b.txt" and "B.txt" are equal keys. The
        // clave chosen for "Nombre" is not used.
        IOrderedEnumerable<EntradaViewModel> ordenadas = ColumnaDeOrden == "Nombre"
            ? entradas.OrderBy(e => e.Nombre, StringComparer.CurrentCultureIgnoreCase)
            : entradas.OrderBy(clave!);

        // Descending order is the ascending sequence reversed. Entries with equal keys therefore
        // also swap their relative order.
        return OrdenAscendente ? ordenadas : ordenadas.Reverse();
    }

    /// <summary>
    /// Pone las entradas de la carpeta elegida, o todo lo que coincida si se está buscando.
    /// Las subcarpetas van aparte y primero.
    /// </summary>
    private void RefrescarLista()
    {
        // Rows are rebuilt as new instances, so earlier checks no longer point to visible rows and
        // are cleared with them.
        Entradas.Clear();
        Seleccionadas.Clear();
        OnPropertyChanged(nameof(Seleccion));

        if (Buscando)
        {
            // Al buscar, todo el archivo de un tirón, ordenado como toque
            foreach (EntradaViewModel entrada in Ordenar(_todas.Where(e => !e.EsDirectorio).Select(e => new EntradaViewModel(e, T))
                         .Where(e => e.Nombre.Contains(Filtro, StringComparison.CurrentCultureIgnoreCase))))
                Entradas.Add(entrada);
            return;
        }

        NodoDeCarpeta? carpeta = CarpetaSeleccionada;
        if (carpeta is null) return;

        // Las subcarpetas, aparte y primero, en el orden del árbol
        foreach (NodoDeCarpeta hijo in carpeta.Hijos)
        {
            // Subfolders keep the tree order whatever the sort column.
            Entradas.Add(EntradaViewModel.ParaCarpeta(hijo, FechaDeLaCarpeta(hijo), T));
        }

        foreach (EntradaViewModel entrada in Ordenar(_todas.Where(e => !e.EsDirectorio).Select(e => new EntradaViewModel(e, T))
                     .Where(e => string.Equals(e.CarpetaPadre, carpeta.Ruta, StringComparison.Ordinal))))
            Entradas.Add(entrada);
    }

    /// <summary>La del propio directorio si el archivo la trae; si no, la más reciente de lo que
    /// hay dentro, que es lo más parecido.</summary>
    private DateTimeOffset? FechaDeLaCarpeta(NodoDeCarpeta carpeta)
    {
        // Directory entries may be stored with a trailing '/', which is trimmed so that "docs/"
        // matches the node path "docs".
        ArchiveEntry? propio = _todas.FirstOrDefault(e =>
            e.EsDirectorio && string.Equals(e.Ruta.TrimEnd('/'), carpeta.Ruta, StringComparison.Ordinal));
        if (propio is { FechaModificacion: { } }) return propio.FechaModificacion;

        // The trailing slash keeps folder "docs" from matching "docs2/a.txt".
        string prefijo = carpeta.Ruta + '/';
        // DefaultIfEmpty yields a single null when the folder holds no dated file, and Max over
        // nullable values skips nulls. A folder with no dates therefore gets null instead of
        // throwing.
        return _todas
            .Where(e => !e.EsDirectorio && e.Ruta.StartsWith(prefijo, StringComparison.Ordinal))
            .Select(e => e.FechaModificacion)
            .Where(f => f is not null)
            .DefaultIfEmpty()
            .Max();
    }

    private void RefrescarMigas()
    {
        Migas.Clear();

        // Del hasta arriba: la raíz y bajando hasta la carpeta actual
        var camino = new Stack<NodoDeCarpeta>();
        for (NodoDeCarpeta? donde = CarpetaSeleccionada; donde is not null; donde = donde.Padre)
            camino.Push(donde);

        while (camino.Count > 0)
        {
            NodoDeCarpeta carpeta = camino.Pop();
            Migas.Add(new MigaDePan(carpeta, EsUltima: camino.Count == 0));
        }
    }

    /// <summary>
    /// El filtro: en cuanto tiene algo no quedan carpetas, queda lo que coincida, en todo el
    /// archivo a la vez. En cuanto lo vacías se vuelve a la carpeta donde se estaba.
    /// </summary>
    partial void OnFiltroChanged(string value) => RefrescarLista();

    [RelayCommand]
    private void IrACarpeta(NodoDeCarpeta? carpeta)
    {
        if (carpeta is null) return;

        // Clearing Filtro already refreshes the list through OnFiltroChanged. This matters when
        // carpeta is the folder already selected, because the generated setter then raises no
        // change and RefrescarLista would not run again.
        Filtro = string.Empty;
        carpeta.DesplegarElCamino();
        CarpetaSeleccionada = carpeta;
    }

    [RelayCommand(CanExecute = nameof(PuedeSubir))]
    private void Subir()
    {
        NodoDeCarpeta? padre = CarpetaSeleccionada?.Padre;
        if (padre is null) return;

        padre.DesplegarElCamino();
        CarpetaSeleccionada = padre;
    }

    private bool PuedeSubir => CarpetaSeleccionada?.Padre is not null;

    /// <summary>Un doble clic sobre una carpeta de la lista: sus hijos pasan a verse.</summary>
    public void Entrar(EntradaViewModel entrada)
    {
        ArgumentNullException.ThrowIfNull(entrada);
        // Only rows built for folders carry a Carpeta, so file rows do nothing here.
        if (entrada.Carpeta is not { } carpeta || !entrada.EsDirectorio) return;

        carpeta.DesplegarElCamino();
        // Besides its path, the folder itself is marked as expanded.
        carpeta.Desplegado = true;
        CarpetaSeleccionada = carpeta;
    }

    /// <summary>
    /// Se llama desde la vista al marcar o desmarcar una fila, que es lo único que las
    /// casillas saben. El recuento se pide a mano porque ellas no tienen cómo avisarlo.
    /// </summary>
    public void SeleccionCambiada() => OnPropertyChanged(nameof(Seleccion));

    private void RellenarDetalles(ArchiveInfo informacion)
    {
        DetallesDelArchivo.Clear();
        string metodos = informacion.Metodos.Count > 0
            ? string.Join(", ", informacion.Metodos)
            : T.Ninguno;

        DetallesDelArchivo.Add(string.Format(Cultura, T.DetalleFormato, informacion.FormatoTexto, metodos));
        // Three cases: encrypted names, encrypted contents only, or no encryption.
        DetallesDelArchivo.Add(string.Format(Cultura, T.DetalleCifrado,
            informacion.TieneEntradasCifradas ? (informacion.NombresCifrados ? T.CifradoConNombres : T.Si) : T.No));
        DetallesDelArchivo.Add(string.Format(Cultura, T.DetalleRecuperacion,
            informacion.TieneRegistroDeRecuperacion ? T.Si : T.No));
        DetallesDelArchivo.Add(string.Format(Cultura, T.DetalleComentario,
            string.IsNullOrWhiteSpace(informacion.Comentario) ? T.No : T.Si));
        // The volume and solid lines are added only when they apply.
        if (informacion.EsMultivolumen)
            DetallesDelArchivo.Add(string.Format(Cultura, T.DetalleVolumenes, informacion.TotalVolumenes));
        if (informacion.Solido)
            DetallesDelArchivo.Add(T.DetalleSolido);
    }

    #endregion

    #region Operaciones

    [RelayCommand(CanExecute = nameof(HayArchivo))]
    private async Task ExtraerAsync()
    {
        if (RutaDelArchivo is not { } ruta) return;

        string? destino = await _dialogos.ElegirCarpetaAsync(T.ElegirCarpetaDestino);
        if (destino is null) return;

        await EjecutarAsync(T.Extrayendo, async ct =>
        {
            // Folder structure is kept, and name collisions follow OverwritePolicy.Renombrar.
            var opciones = new ExtractOptions
            {
                Contrasena = Contrasena,
                ConservarRutas = true,
                PoliticaDeSobrescritura = OverwritePolicy.Renombrar,
            };

            ExtractResult resultado = await _archivos.ExtraerAsync(ruta, destino, opciones, ct: ct);
            return string.Format(Cultura, T.ExtraidosEn, resultado.ArchivosExtraidos, destino);
        });
    }

    [RelayCommand(CanExecute = nameof(HayArchivo))]
    private async Task ProbarAsync()
    {
        if (RutaDelArchivo is not { } ruta) return;

        await EjecutarAsync(T.Comprobando, async ct =>
        {
            TestResult resultado = await _archivos.ProbarAsync(ruta, Contrasena, ct: ct);

            return ResultadoDeLaPrueba = resultado.TodoCorrecto
                ? string.Format(Cultura, T.TodoCorrecto, resultado.EntradasCorrectas)
                : string.Format(Cultura, T.Incompleto,
                    resultado.EntradasCorrectas, resultado.EntradasConError, resultado.EntradasOmitidas);
        });
    }

    [RelayCommand(CanExecute = nameof(PuedeEliminar))]
    private async Task EliminarAsync()
    {
        if (RutaDelArchivo is not { } ruta || EntradaSeleccionada is not { } entrada) return;

        // Only EntradaSeleccionada is deleted, not the rows checked in Seleccionadas.
        bool confirmado = await _dialogos.ConfirmarAsync(
            T.TituloEliminar,
            string.Format(Cultura, T.ConfirmarEliminar, entrada.Ruta));

        if (!confirmado) return;

        await EjecutarAsync(T.Eliminando, async ct =>
        {
            var opciones = new ArchiveOptions { Contrasena = Contrasena };
            AddResult resultado = await _archivos.EliminarAsync(ruta, [entrada.Ruta], opciones, ct: ct);

            // Repintamos el árbol y el listado con el archivo ya sin esa entrada
            await CargarAsync(ruta);

            return $"Eliminada(s) {resultado.EntradasActualizadas} entrada(s).";
        });
    }

    private bool PuedeEliminar => HayArchivo && EntradaSeleccionada is not null;

    /// <summary>Comandos que no tienen sentido sin un archivo abierto.</summary>
    private IEnumerable<IRelayCommand> ComandosQueNecesitanArchivo()
    {
        // Every command whose CanExecute depends on HayArchivo must be listed here, or its button
        // keeps the state it had before an archive was opened or closed.
        yield return ExtraerCommand;
        yield return ProbarCommand;
        yield return EliminarCommand;
        yield return VerCommand;
        yield return MostrarInformacionCommand;
        yield return RepararCommand;
        yield return AutoextraibleCommand;
        yield return ConvertirCommand;
        yield return AnadirAFavoritosCommand;
    }

    /// <summary>Pide la contraseña y, si hay un archivo abierto, lo vuelve a abrir con ella.</summary>
    [RelayCommand]
    private async Task PedirContrasenaAsync()
    {
        string? nueva = await _dialogos.PedirContrasenaAsync(T.TituloContrasena);
        if (nueva is null) return;

        // The password is kept for every later operation on this archive.
        Contrasena = nueva;
        if (RutaDelArchivo is { } ruta) await CargarAsync(ruta);
    }

    partial void OnRutaDelArchivoChanged(string? value)
    {
        foreach (IRelayCommand comando in ComandosQueNecesitanArchivo())
            comando.NotifyCanExecuteChanged();
    }

    partial void OnCarpetaSeleccionadaChanged(NodoDeCarpeta? value)
    {
        RefrescarLista();
        RefrescarMigas();
        // Whether Subir can run depends on the new folder having a parent.
        SubirCommand.NotifyCanExecuteChanged();
    }

    partial void OnEntradaSeleccionadaChanged(EntradaViewModel? value)
    {
        // Both Eliminar and Ver depend on the selected entry, so both must be told when it
        // changes.
        EliminarCommand.NotifyCanExecuteChanged();
        VerCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Si la contraseña es equivocada pide la buena y repite la operación con ella.</summary>
    /// <param name="reintentarConContrasena">
    /// Imprescindible que solo lo haga la primera vez: si pedirla se hiciera a sí misma,
    /// un archivo de esos que no hay clave que abra haría que el programa repreguntase sin
    /// parar, atrapándote en un bucle del que no se sale ni aunque se cancele a la quinta.
    /// </param>
    private async Task EjecutarAsync(string mientras, Func<CancellationToken, Task<string>> operacion, bool reintentarConContrasena = true)
    {
        Ocupado = true;
        MensajeDeEstado = mientras;

        try
        {
            // CancellationToken.None is passed, so OperationCanceledException only arrives if the
            // operation raises it itself. ConfigureAwait(true) keeps the rest on the UI context,
            // because it sets properties bound to the view.
            MensajeDeEstado = await operacion(CancellationToken.None).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            MensajeDeEstado = T.Cancelado;
        }
        catch (Core.Exceptions.WrongPasswordException)
        {
            MensajeDeEstado = T.ContrasenaIncorrecta;

            // The dialog is shown only while reintentarConContrasena is true, and the operation is
            // repeated once with that flag off, so a second wrong password is not asked again. A
            // cancelled dialog returns null and leaves the error text in the status bar.
            string? nueva = reintentarConContrasena
                ? await _dialogos.PedirContrasenaAsync(T.TituloContrasena)
                : null;

            if (nueva is not null)
            {
                Contrasena = nueva;
                await EjecutarAsync(mientras, operacion, reintentarConContrasena: false);
            }
        }
        catch (Core.Exceptions.DravoRioException ex)
        {
            MensajeDeEstado = ex.Message;
            await _dialogos.MostrarMensajeAsync(T.NoSePudoCompletar, ex.Message);
        }
        finally
        {
            Ocupado = false;
        }
    }

    #endregion

    #region Filtros

    public static IReadOnlyList<FiltroDeArchivos> FiltrosDeLectura() =>
    [
        new("Archivos comprimidos", ["*.zip", "*.7z", "*.rar", "*.tar", "*.tar.gz", "*.tgz",
            "*.tar.bz2", "*.tar.xz", "*.tar.zst", "*.gz", "*.bz2", "*.xz", "*.zst", "*.iso", "*.arj"]),
        new("Todos los archivos", ["*"]),
    ];

    #endregion

    #region Idioma

    /// <summary>Los idiomas entre los que se puede cambiar, para el menú.</summary>
    public IReadOnlyList<Idioma> Idiomas => IdiomasDeDravoRio.Todos;

    /// <summary>
    /// Cambia el idioma de la interfaz. Los textos no son propiedades observables sueltas:
    /// se reemplazan todos a la vez y se avisa de uno *T* que el motor y el enlace conocen, lo
    /// que hace que las ventanas cambien enteras sin que ninguna sepa nada.
    /// </summary>
    partial void OnIdiomaChanged(Idioma value)
    {
        // T is replaced before anything below reads it. The dialogs get the same texts so native
        // buttons follow the interface language.
        T = IdiomasDeDravoRio.TextosDe(value);
        _dialogos.UsarTextos(T);

        // Los detalles del archivo abierto están escritos en el idioma de cuando se leyó:
        // se vuelven a escribir con este.
        if (Informacion is { } info) RellenarDetalles(info);

        // Rows are built with T, so they are rebuilt to show the new language.
        RefrescarLista();

        foreach (string propiedad in new[] { nameof(T), nameof(Recuento), nameof(Totales),
            nameof(Seleccion), nameof(Distintivo), nameof(MensajeDeEstado) })
            OnPropertyChanged(propiedad);

        // The placeholder root carries translated text in its name, so without an archive it is
        // built again in the new language.
        if (!HayArchivo)
        {
            MensajeDeEstado = T.MensajeInicial;
            Raiz = new NodoDeCarpeta(T.SinArchivo, string.Empty);
            Arbol = [Raiz];
            OnPropertyChanged(nameof(Raiz));
            OnPropertyChanged(nameof(Arbol));
        }
    }

    [RelayCommand]
    private void ElegirIdioma(Idioma idioma) => Idioma = IdiomasDeDravoRio.Buscar(idioma.Clave);

    #endregion

    #region Más comandos

    /// <summary>
    /// Añade el archivo abierto a la lista de favoritos, si todavía no estaba.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HayArchivo))]
    private void AnadirAFavoritos()
    {
        if (RutaDelArchivo is not { } ruta) return;

        // Paths are compared ignoring case, so the same file with different casing is not added
        // twice.
        if (Favoritos.Any(f => string.Equals(f.Ruta, ruta, StringComparison.OrdinalIgnoreCase)))
        {
            MensajeDeEstado = T.YaEstabaEnFavoritos;
            return;
        }

        Favoritos.Add(new FavoritoViewModel(ruta, AbrirFavoritoCommand));
        MensajeDeEstado = string.Format(Cultura, T.AnadidoAFavoritos, Path.GetFileName(ruta));
    }

    [RelayCommand]
    private async Task AbrirFavoritoAsync(string? ruta)
    {
        // A favourite whose file no longer exists is ignored without any message.
        if (ruta is { Length: > 0 } && File.Exists(ruta))
            await CargarAsync(ruta);
    }

    [RelayCommand]
    private async Task AcercaDeAsync() => await _dialogos.MostrarAcercaDeAsync();

    [RelayCommand(CanExecute = nameof(PuedeVer))]
    private async Task VerAsync()
    {
        if (RutaDelArchivo is not { } ruta) return;
        if (EntradaSeleccionada is not { } entrada) return;

        await EjecutarAsync($"Abriendo {entrada.Nombre}...", async ct =>
        {
            // Each view gets its own folder named with 8 hex digits of a new GUID, so opening two
            // entries with the same name never collides.
            string temporal = Path.Combine(Path.GetTempPath(), "dravorio-ver",
                Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(temporal);

            // Only the selected entry is extracted, and without its folders, so it lands directly
            // under temporal with its bare name.
            var opciones = new ExtractOptions
            {
                Contrasena = Contrasena,
                ConservarRutas = false,
                PoliticaDeSobrescritura = OverwritePolicy.Renombrar,
                Incluir = [entrada.Ruta],
            };

            await _archivos.ExtraerAsync(ruta, temporal, opciones, ct: ct);

            string salida = Path.Combine(temporal, entrada.Nombre);
            // If the extracted file is not found under the entry's name, a message is returned
            // instead of launching anything.
            if (!File.Exists(salida))
                return string.Format(Cultura, T.NoSePudoExtraer, entrada.Nombre);

            _dialogos.AbrirConElSistema(salida);
            return string.Format(Cultura, T.AbiertoDesdeCopia, entrada.Nombre);
        });
    }

    /// <summary>
    /// Only files can be viewed. Folder rows keep the command disabled.
    /// </summary>
    private bool PuedeVer => HayArchivo && EntradaSeleccionada is { EsDirectorio: false };

    /// <summary>Intenta arreglar un archivo que no se abre, con lo que el propio programa conoce.</summary>
    [RelayCommand(CanExecute = nameof(HayArchivo))]
    private async Task RepararAsync()
    {
        if (RutaDelArchivo is not { } ruta) return;

        await EjecutarAsync(T.Reparando, async ct =>
        {
            ResultadoDeArreglo reparacion = await _archivos.RepararAsync(ruta, ct);

            // The dialog appears only after a successful repair. The message always reaches the
            // status bar.
            if (reparacion.Reparado)
            {
                await _dialogos.MostrarMensajeAsync("Reparacion", reparacion.Mensaje);
            }

            return reparacion.Mensaje;
        });
    }

    [RelayCommand(CanExecute = nameof(HayArchivo))]
    private async Task AutoextraibleAsync()
    {
        if (RutaDelArchivo is not { } ruta) return;

        // Un aviso claro cuando falta el extractor, en vez de fallar a mitad de crearlo.
        string? plataforma = Core.Sfx.LocalizadorDeStub.PlataformaActual;
        // This is checked before EjecutarAsync so a missing extractor shows an explanation instead
        // of failing halfway through building the file.
        if (Core.Sfx.LocalizadorDeStub.Buscar(plataforma) is null)
        {
            await _dialogos.MostrarMensajeAsync(T.FaltaElExtractor,
                $"No hay un extractor publicado para {plataforma}, y sin el no se puede\n" +
                $"armar el autoextraible.\n\nSe publica una sola vez con:\n" +
                $"    build/publicar-sfx.ps1 -Rid {plataforma}");
            return;
        }

        await EjecutarAsync(T.CreandoAutoextraible, async ct =>
        {
            var config = await Core.Sfx.CreadorDeSfx.CompletarConfiguracionAsync(
                new Core.Sfx.SfxConfiguracion(), ruta, ct);

            // ChangeExtension with null drops only the last extension. "datos.zip" becomes
            // "datos", and "copia.tar.gz" becomes "copia.tar", before the executable extension is
            // added.
            string salida = Path.ChangeExtension(ruta, null) + Core.Sfx.LocalizadorDeStub.ExtensionDelEjecutable(plataforma);
            var opciones = new Core.Sfx.OpcionesDeSfx(ruta, salida, Plataforma: plataforma, Configuracion: config);

            Core.Sfx.ResultadoDeSfx hecho = await Core.Sfx.CreadorDeSfx.CrearAsync(opciones, ct);
            return string.Format(Cultura, T.AutoextraibleCreado,
                Path.GetFileName(hecho.Ruta), Formato.Tamano(hecho.TamanoTotal));
        });
    }

    [RelayCommand(CanExecute = nameof(HayArchivo))]
    private async Task ConvertirAsync()
    {
        if (RutaDelArchivo is not { } ruta) return;

        // The suggested name prefers 7z when it can be written, otherwise zip. For example,
        // "fotos.rar" becomes "fotos.7z".
        string nombreSugerido = Path.GetFileNameWithoutExtension(ruta) + '.' +
            (_archivos.ExtensionesDeEscritura().Contains(".7z") ? "7z" : "zip");

        string? destino = await _dialogos.GuardarComoAsync("Convertir a...", nombreSugerido,
            [new FiltroDeArchivos("Archivos comprimidos",
                _archivos.ExtensionesDeEscritura().Select(e => "*" + e).ToArray())]);
        if (destino is null) return;

        await EjecutarAsync($"Convirtiendo a {Path.GetFileName(destino)}...", async ct =>
        {
            ResultadoDeConversion resultado = await _archivos.ConvertirAsync(ruta, destino, Contrasena, ct);
            return string.Format(Cultura, T.ConvertidoA,
                resultado.Entradas, Path.GetFileName(destino), Formato.Tamano(resultado.TamanoDestino));
        });
    }

    /// <summary>
    /// Abre el asistente para crear un archivo nuevo y, si se acepta, comprime con lo elegido.
    /// </summary>
    [RelayCommand]
    private async Task NuevoAsync()
    {
        // Without a window service the wizard cannot be shown, so a message explains why.
        if (_ventanas is null)
        {
            await _dialogos.MostrarMensajeAsync(T.NoSePudoCompletar, T.NoDisponibleAsistente);
            return;
        }

        var asistente = new AsistenteViewModel(_dialogos, _archivos.ExtensionesDeEscritura(), T);
        AsistenteViewModel? elegido = await _ventanas.PedirOpcionesAsync(asistente);

        // A null result means the wizard was closed without accepting. An invalid choice is
        // dropped silently.
        if (elegido is null || !elegido.EsValido) return;
        await ComprimirAsync(elegido);
    }

    private async Task ComprimirAsync(AsistenteViewModel asistente)
    {
        if (_ventanas is null) return;

        string salida = asistente.RutaDeSalida;
        // During compression the status bar shows the entry currently being processed.
        Action<ArchiveProgress> mostrar = avance => MensajeDeEstado = avance.EntradaActual;

        // The using block disposes progreso after the finally below has closed the progress
        // window.
        using var progreso = new ProgresoViewModel(
            string.Format(Cultura, T.Comprimiendo, Path.GetFileName(salida)), mostrar, T);

        _ventanas.AbrirProgreso(progreso);
        Ocupado = true;

        try
        {
            // The cancel token comes from the progress window, so cancelling there ends in the
            // OperationCanceledException handler.
            AddResult resultado = await _archivos.AgregarAsync(
                salida, [.. asistente.Origenes], asistente.AOpciones(),
                progreso.Progreso, progreso.Cancelacion);

            progreso.FijarRatio(resultado.BytesLeidos, resultado.BytesEscritos);
            MensajeDeEstado = string.Format(Cultura, T.CreadoArchivo,
                Path.GetFileName(salida), resultado.EntradasAgregadas, Formato.Tamano(resultado.BytesEscritos));

            // Si lo han marcado, el ejecutable autoextraíble se crea encima del comprimido.
            if (asistente.CrearAutoextraible)
            {
                // The self-extractor is built from the archive just written, with the same cancel
                // token as the compression.
                MensajeDeEstado = await CrearAutoextraibleAsync(asistente, salida, progreso.Cancelacion);
            }

            // The new archive is opened through CargarAsync, which reports its own errors. Its
            // status text replaces the one set above.
            await CargarAsync(salida);
        }
        catch (OperationCanceledException)
        {
            MensajeDeEstado = T.Cancelado;
        }
        catch (Core.Exceptions.DravoRioException ex)
        {
            MensajeDeEstado = ex.Message;
            await _dialogos.MostrarMensajeAsync(T.NoSePudoCompletar, ex.Message);
        }
        finally
        {
            Ocupado = false;
            progreso.Terminar();
            _ventanas.CerrarProgreso();
        }
    }

    private async Task<string> CrearAutoextraibleAsync(AsistenteViewModel asistente, string archivo, CancellationToken ct)
    {
        // Same naming rule as the direct command: the path without its last extension, plus the
        // extension of the chosen platform.
        string destino = Path.ChangeExtension(archivo, null)
            + Core.Sfx.LocalizadorDeStub.ExtensionDelEjecutable(asistente.Plataforma);

        var config = await Core.Sfx.CreadorDeSfx.CompletarConfiguracionAsync(asistente.AConfiguracionDeSfx(), archivo, ct);
        var opciones = new Core.Sfx.OpcionesDeSfx(archivo, destino, Plataforma: asistente.Plataforma, Configuracion: config);

        Core.Sfx.ResultadoDeSfx resultado = await Core.Sfx.CreadorDeSfx.CrearAsync(opciones, ct);
        return string.Format(Cultura, T.AutoextraibleCreado,
            Path.GetFileName(resultado.Ruta), Formato.Tamano(resultado.TamanoTotal));
    }

    [RelayCommand(CanExecute = nameof(HayArchivo))]
    private async Task MostrarInformacionAsync()
    {
        if (Informacion is not { } info) return;

        string metodos = info.Metodos.Count > 0 ? string.Join(", ", info.Metodos) : "ninguno";

        string texto =
            $"Archivo:   {info.Ruta}\n" +
            $"Formato:   {info.FormatoTexto}\n" +
            $"Metodos:   {metodos}\n" +
            $"Archivos:  {info.TotalArchivos}\n" +
            $"Carpetas:  {info.TotalDirectorios}\n" +
            $"Sin comprimir: {Formato.Tamano(info.TamanoTotalDescomprimido)}\n" +
            $"En disco:      {Formato.Tamano(info.TamanoFisico)}\n" +
            $"Razon:         {Formato.Ratio(info.Ratio)}\n" +
            $"Solido:        {(info.Solido ? "si" : "no")}\n" +
            $"Cifrado:       {(info.TieneEntradasCifradas ? "si" : "no")}\n" +
            $"Volumenes:     {info.TotalVolumenes}\n" +
            $"Recuperacion:  {(info.TieneRegistroDeRecuperacion ? "si" : "no")}\n\n" +
            info.Comentario;

        await _dialogos.MostrarMensajeAsync("Informacion del archivo", texto);
    }

    #endregion
}
