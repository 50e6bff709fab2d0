using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoRio.App.Idiomas;
using DravoRio.App.Servicios;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Options;
using DravoRio.Core.Sfx;

namespace DravoRio.App.VistaModelos;

public sealed partial class AsistenteViewModel : ObservableObject
{
    /// <summary>Metodos que el usuario puede elegir. "(auto)" elige DravoRio.</summary>
    public ObservableCollection<string> Metodos { get; } =
        new(["(auto)", "store", "deflate", "lzma", "bzip2"]);

    /// <summary>Tamaños de volumen que se ofrecen.</summary>
    public ObservableCollection<string> Volumenes { get; } =
        new(["(no)", "cd", "dvd", "fat32", "100m", "700m", "1g", "4g"]);

    private readonly IServicioDeDialogos _dialogos;
    private readonly IReadOnlyList<string> _extensiones;

    public Textos T { get; }

    public AsistenteViewModel(
        IServicioDeDialogos dialogos, IReadOnlyList<string> extensiones, Textos? textos = null)
    {
        _dialogos = dialogos ?? throw new ArgumentNullException(nameof(dialogos));
        _extensiones = extensiones ?? throw new ArgumentNullException(nameof(extensiones));
        T = textos ?? IdiomasDeDravoRio.TextosDe(IdiomasDeDravoRio.DelSistema());

        Formatos = [.. extensiones];
        // ".zip" is preferred when offered; with an empty list it is still the fallback, even
        // though it then isn't one of Formatos.
        _formato = Formatos.Contains(".zip") ? ".zip" : Formatos.FirstOrDefault() ?? ".zip";

        Plataformas = [.. LocalizadorDeStub.PlataformasConocidas];
        _plataforma = LocalizadorDeStub.PlataformaActual;

        // EsValido depends on the collection's count, which the generated property notifications
        // do not cover, so every add or remove raises it by hand.
        Origenes.CollectionChanged += (_, _) => OnPropertyChanged(nameof(EsValido));
    }

    /// <summary>Extensiones que la aplicación sabe escribir.</summary>
    public ObservableCollection<string> Formatos { get; }

    /// <summary>Lo que se va a comprimir.</summary>
    public ObservableCollection<string> Origenes { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AdmiteSolido), nameof(AdmiteCifrado))]
    private string _formato;

    /// <summary>Dónde se va a escribir el archivo. Obligatorio.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EsValido))]
    private string _rutaDeSalida = string.Empty;

    /// <summary>Nivel de compresión, de 0 a 5.</summary>
    [ObservableProperty] private int _nivel = 3;

    /// <summary>Contraseña. Vacía, no hay cifrado.</summary>
    [ObservableProperty] private string? _contrasena;

    /// <summary>Oculta también los nombres, que sin eso viajan sin cifrar.</summary>
    [ObservableProperty] private bool _cifrarNombres;

    /// <summary>Un solo bloque que comprime mejor. Solo 7z.</summary>
    [ObservableProperty] private bool _solido;

    /// <summary>Vacío deja que DravoRio decida.</summary>
    [ObservableProperty] private int? _hilos;

    /// <summary>"(auto)" elige DravoRio.</summary>
    [ObservableProperty] private string _metodo = "(auto)";

    /// <summary>"(no)" guarda en un único archivo.</summary>
    [ObservableProperty] private string _tamanoDeVolumen = "(no)";

    /// <summary>Vacío no guarda comentario.</summary>
    [ObservableProperty] private string _comentario = string.Empty;

    /// <summary>Guarda un .exe que se descomprime solo.</summary>
    [ObservableProperty] private bool _crearAutoextraible;

    /// <summary>Plataforma del extractor. <c>win-x64</c>, <c>linux-x64</c>, <c>osx-arm64</c>…</summary>
    [ObservableProperty] private string _plataforma;

    /// <summary>Silencioso: se abre, extrae y se cierra.</summary>
    [ObservableProperty] private bool _sfxSinPreguntas;

    /// <summary>Solo al escribir .7z.</summary>
    public bool AdmiteSolido => Formato == ".7z";

    /// <summary>Solo al escribir .zip.</summary>
    public bool AdmiteCifrado => Formato == ".zip";

    /// <summary>Plataformas reconocidas.</summary>
    public ObservableCollection<string> Plataformas { get; }

    /// <summary>Si hay o no stub para la plataforma elegida.</summary>
    public string AvisoDelSfx =>
        LocalizadorDeStub.Buscar(Plataforma) is null
            ? $"No hay extractor para {Plataforma}. Publicalo con build/publicar-sfx.ps1."
            : $"Listo: hay un extractor publicado para {Plataforma}.";

    /// <summary>Patrones de exclusión, uno por línea.</summary>
    [ObservableProperty] private string _excluir = string.Empty;

    [ObservableProperty] private string _tituloDelSfx = string.Empty;
    [ObservableProperty] private string _mensajeDelSfx = string.Empty;
    [ObservableProperty] private string _destinoDelSfx = string.Empty;

    /// <summary>Hay algo que comprimir y a dónde escribirlo.</summary>
    public bool EsValido => Origenes.Count > 0 && RutaDeSalida.Length > 0;

    /// <summary>
    /// Traduce lo escrito a las opciones del archivo.
    /// </summary>
    public ArchiveOptions AOpciones() => new()
    {
        Nivel = (DravonixCompressionLevel)Math.Clamp(Nivel, 0, 5),
        Metodo = AlMetodo(Metodo),
        Solido = Solido && AdmiteSolido,
        Hilos = Hilos,
        Contrasena = AdmiteCifrado ? Contrasena : null,
        CifrarNombres = AdmiteCifrado && CifrarNombres,
        TamanoVolumen = AlTamanoDeVolumen(TamanoDeVolumen),
        Comentario = Comentario.Length > 0 ? Comentario : null,
        Excluir = Excluir
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToArray(),
    };

    /// <summary>Indicaciones que se guardan dentro del .exe.</summary>
    public SfxConfiguracion AConfiguracionDeSfx() => new()
    {
        Titulo = TituloDelSfx.Length > 0 ? TituloDelSfx : null,
        Mensaje = MensajeDelSfx.Length > 0 ? MensajeDelSfx : null,
        CarpetaDestino = DestinoDelSfx.Length > 0 ? DestinoDelSfx : null,
        Silencioso = SfxSinPreguntas,
    };

    /// <summary>Añade una ruta sin repetirla y, si falta, propone la salida.</summary>
    public void Anadir(string ruta)
    {
        // Comparison is ordinal, so paths differing only in case are both kept.
        if (Origenes.Contains(ruta, StringComparer.Ordinal))
        {
            return;
        }

        Origenes.Add(ruta);

        // A proposal is made only once; a path the user chose or an earlier proposal is never
        // overwritten by later additions.
        if (RutaDeSalida.Length == 0)
        {
            ProponerSalida(ruta);
        }
    }

    private void ProponerSalida(string ruta)
    {
        // A folder path ending in a separator would make GetDirectoryName return the folder
        // itself; trimming it first yields the parent, so the archive lands beside the folder
        // rather than inside it.
        var carpeta =
            Directory.Exists(ruta) ? Path.GetDirectoryName(ruta.TrimEnd(Path.DirectorySeparatorChar)) :
            Path.GetDirectoryName(ruta);
        var nombre = Directory.Exists(ruta) ? new DirectoryInfo(ruta).Name : Path.GetFileNameWithoutExtension(ruta);
        // GetDirectoryName returns null for a root or bare name, so the current directory is used
        // instead.
        RutaDeSalida = Path.Combine(carpeta ?? ".", nombre + Formato);
    }

    private string QuitarExtensionConocida(string ruta)
    {
        // Longer extensions are tried first so that a compound one such as ".tar.gz" is stripped
        // whole rather than leaving ".tar" behind when a shorter entry also matches.
        foreach (var ext in _extensiones.OrderByDescending(e => e.Length))
        {
            if (ruta.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
            {
                return ruta[..^ext.Length];
            }
        }

        // With no known extension, whatever follows the last dot is dropped, so "copia.v2" loses
        // ".v2" before the new extension is appended.
        return Path.ChangeExtension(ruta, null);
    }

    /// <summary>Cambia la extensión de la salida y apaga lo que el formato no admite.</summary>
    partial void OnFormatoChanged(string value)
    {
        // With no output path yet there is nothing to rename, but the options below are still
        // cleared.
        if (RutaDeSalida.Length != 0)
        {
            // Reads RutaDeSalida before Formato's dependents react; the new extension is appended to
            // the stripped path, so "datos.zip" becoming ".7z" gives "datos.7z".
            var sin = QuitarExtensionConocida(RutaDeSalida);
            RutaDeSalida = sin + value;
        }

        // Options the new format cannot hold are cleared here as well as being masked in
        // AOpciones, so the view does not keep showing a state that will be ignored.
        if (!AdmiteSolido)
        {
            Solido = false;
        }

        if (!AdmiteCifrado)
        {
            Contrasena = null;
            CifrarNombres = false;
        }
    }

    /// <summary>
    /// AvisoDelSfx is computed from Plataforma, so it is raised here because the generated setter
    /// knows nothing of it.
    /// </summary>
    partial void OnPlataformaChanged(string value) => OnPropertyChanged(nameof(AvisoDelSfx));

    [RelayCommand]
    private async Task AnadirArchivosAsync()
    {
        var rutas = await _dialogos.AbrirVariosAsync(
                T.AnadirArchivos,
                [new FiltroDeArchivos(T.TodosLosArchivos, ["*"])])
            .ConfigureAwait(true);

        foreach (var ruta in rutas)
        {
            Anadir(ruta);
        }
    }

    [RelayCommand]
    private async Task AnadirCarpetaAsync()
    {
        var carpeta = await _dialogos.ElegirCarpetaAsync(T.AnadirCarpeta).ConfigureAwait(true);
        if (carpeta is not null) Anadir(carpeta);
    }

    [RelayCommand]
    private void Quitar(string ruta)
    {
        if (ruta is not null) Origenes.Remove(ruta);
    }

    [RelayCommand]
    private async Task ElegirSalidaAsync()
    {
        var ruta = await _dialogos.GuardarComoAsync(
                T.GuardarComo,
                Path.GetFileName(RutaDeSalida),
                [new FiltroDeArchivos(T.ArchivosComprimidos, ["*" + Formato])])
            .ConfigureAwait(true);

        if (ruta is not null) RutaDeSalida = ruta;
    }

    /// <summary><c>null</c> deja que DravoRio elija el método.</summary>
    private static CompressionMethod? AlMetodo(string? texto) => texto switch
    {
        "store" => CompressionMethod.Almacenar,
        "deflate" => CompressionMethod.Deflate,
        "lzma" => CompressionMethod.Lzma,
        "bzip2" => CompressionMethod.Bzip2,
        _ => null,
    };

    /// <summary><c>null</c> si no vale; "(no)" guarda en un único archivo.</summary>
    private static long? AlTamanoDeVolumen(string? texto)
    {
        if (texto is null or "" or "(no)")
        {
            return null;
        }

        // Named presets are matched exactly and before any parsing, so "CD" with capitals falls
        // through to the suffix parser and yields null.
        var conocido = texto switch
        {
            "cd" => 700L * 1_048_576,
            "dvd" => 4_707_319_808L,
            "fat32" => uint.MaxValue,
            _ => (long?)null,
        };
        if (conocido is not null)
        {
            return conocido;
        }

        var minusculas = texto.Trim().ToLowerInvariant();
        // The last character picks the unit, case-insensitively after lowering. With no k, m or g
        // suffix the whole text is read as bytes, so "1000" means 1000 bytes.
        var factor = (minusculas.Length > 0 ? minusculas[^1] : '\0') switch
        {
            'k' => 1_024L,
            'm' => 1_048_576L,
            'g' => 1_073_741_824L,
            _ => 1L,
        };
        var numero = factor == 1 ? minusculas : minusculas[..^1];

        // Only an integer survives parsing, so "1.5g" yields null, as does any text that parses to
        // nothing. Example: "100m" gives 100 * 1_048_576 = 104_857_600 bytes; "700m" gives
        // 734_003_200. The multiplication is unchecked, so a huge count times the factor can wrap
        // instead of failing.
        return long.TryParse(numero, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valor)
            ? valor * factor
            : null;
    }
}
