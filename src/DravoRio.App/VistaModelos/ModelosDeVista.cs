using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoRio.App.Idiomas;
using DravoRio.App.Servicios;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Progress;

namespace DravoRio.App.VistaModelos;

/// <summary>Entrada lista para mostrar en filas de tabla.</summary>
public sealed class EntradaViewModel
{
    /// <summary>Para construirla a mano, en lugar de con una <see cref="ArchiveEntry"/>.</summary>
    private EntradaViewModel(string nombre, string ruta, string carpetaPadre, Textos textos)
    {
        Nombre = nombre;
        Ruta = ruta;
        CarpetaPadre = carpetaPadre;
        _textos = textos;
    }

    public EntradaViewModel(ArchiveEntry entrada, Textos textos)
    {
        ArgumentNullException.ThrowIfNull(entrada);
        ArgumentNullException.ThrowIfNull(textos);
        Entrada = entrada;
        _textos = textos;
        Ruta = entrada.Ruta;
        // Name is the part after the last slash and CarpetaPadre the part before it; with no slash
        // the whole path is the name and the parent is the root. A folder's trailing slash is
        // trimmed first, so "docs/img/" is named "img" inside "docs".
        string ruta = entrada.Ruta.TrimEnd('/');
        Nombre = ruta.Contains('/', StringComparison.Ordinal) ? ruta[(ruta.LastIndexOf('/') + 1)..] : ruta;
        CarpetaPadre = ruta.Contains('/', StringComparison.Ordinal) ? ruta[..ruta.LastIndexOf('/')] : string.Empty;
    }

    /// <summary>Crea la fila de una carpeta, a partir de su nodo en el árbol del archivo.</summary>
    public static EntradaViewModel ParaCarpeta(NodoDeCarpeta nodo, DateTimeOffset? fecha, Textos textos)
    {
        ArgumentNullException.ThrowIfNull(nodo);
        ArgumentNullException.ThrowIfNull(textos);
        return new EntradaViewModel(nodo.Nombre, nodo.Ruta, nodo.Padre?.Ruta ?? string.Empty, textos)
        {
            Carpeta = nodo,
            FechaDeLaCarpeta = fecha,
        };
    }

    public ArchiveEntry? Entrada { get; }
    /// <summary>El nodo de la carpeta, si la fila lo es.</summary>
    public NodoDeCarpeta? Carpeta { get; private init; }
    /// <summary>La fecha que se enseña si la fila es una carpeta.</summary>
    private DateTimeOffset? FechaDeLaCarpeta { get; init; }
    public string Ruta { get; }
    public string Nombre { get; }
    /// <summary>La ruta de la carpeta que la contiene; vacía si está en la raíz.</summary>
    public string CarpetaPadre { get; }

    public bool EsDirectorio => Carpeta is not null || Entrada?.EsDirectorio == true;

    /// <summary>
    /// Only directory rows may lack Entrada; a folder row built by ParaCarpeta always counts as a
    /// directory, so Entrada is not read there.
    /// </summary>
    public string Tamano => EsDirectorio ? _textos.EtiquetaCarpeta : Formato.Tamano(Entrada!.Tamano);
    public string TamanoComprimido => EsDirectorio ? string.Empty : Entrada!.TamanoComprimidoConocido ? Formato.Tamano(Entrada.TamanoComprimido) : _textos.NoDisponible;
    /// <summary>
    /// Empty for folders, for an unknown compressed size, and for zero-size entries, so the stored
    /// ratio is never shown for them.
    /// </summary>
    public string Ratio => EsDirectorio || !Entrada!.TamanoComprimidoConocido || Entrada.Tamano == 0 ? string.Empty : Formato.Ratio(Entrada.Ratio);
    /// <summary>Vacía si no hay fecha; en una carpeta, la que se le dio al crear la fila.</summary>
    public string Fecha => Formato.Fecha(EsDirectorio ? FechaDeLaCarpeta : Entrada?.FechaModificacion);
    public string Crc => Entrada is { } e ? Formato.Crc(e.Crc32, e.TieneCrc) : string.Empty;
    public string Metodo => Entrada?.MetodoTexto ?? string.Empty;
    public bool Cifrado => Entrada?.Cifrado ?? false;
    /// <summary>Marca corta para una columna de tabla.</summary>
    public string MarcaDeCifrado => Cifrado ? "🔒" : string.Empty;

    /// Nombre del icono en Iconos/Tipos (sin extensión).
    public string Icono => EsDirectorio ? "carpeta" : PorExtension(Nombre);

    private static string PorExtension(string nombre)
        => System.IO.Path.GetExtension(nombre).ToLowerInvariant() switch
        {
            ".zip" => "zip",
            ".7z" => "7z",
            ".rar" => "rar",
            ".tar" or ".tgz" or ".bz2" or ".zst" or ".gz" or ".xz" => "tar",
            ".iso" => "iso",
            ".arj" => "arj",
            ".orr" => "orr",
            ".exe" => "sfx",
            _ => "archivo",
        };

    private readonly Textos _textos;
}

/// <summary>Un archivo favorito, con la orden para abrirlo.</summary>
public sealed class FavoritoViewModel
{
    public FavoritoViewModel(string ruta, ICommand abrir)
    {
        ArgumentException.ThrowIfNullOrEmpty(ruta);
        ArgumentNullException.ThrowIfNull(abrir);
        Ruta = ruta;
        Abrir = abrir;
    }

    public string Ruta { get; }
    public string Nombre => System.IO.Path.GetFileName(Ruta);
    public ICommand Abrir { get; }
}

public static class Formato
{
    private static readonly string[] Unidades = { "B", "KB", "MB", "GB", "TB", "PB" };

    /// <summary>Siempre con la cultura actual.</summary>
    public static string Tamano(long bytes)
    {
        // Below 1024 bytes the exact integer is shown, with no decimals.
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double valor = bytes;
        int unidad = 0;
        // Divides until the value is under 1024 or PB is reached, so huge sizes stay in PB with a
        // large number.
        while (valor >= 1024 && unidad < Unidades.Length - 1)
        {
            valor /= 1024;
            unidad++;
        }

        // Values of 100 or more drop the decimal: 1536 bytes gives "1.5 KB", 150 * 1024 gives "150
        // KB" (separator depends on the culture).
        return string.Format(CultureInfo.CurrentCulture, valor >= 100 ? "{0:0} {1}" : "{0:0.0} {1}", valor, Unidades[unidad]);
    }

    public static string Velocidad(double bytesPorSegundo)
        => bytesPorSegundo <= 0 ? "--" : string.Format(CultureInfo.CurrentCulture, "{0:0.0} MB/s", bytesPorSegundo / (1024 * 1024));

    public static string Ratio(double porciento)
        => string.Format(CultureInfo.CurrentCulture, "{0:0.0} %", porciento);

    public static string Restante(TimeSpan? tiempo)
        => tiempo is not { } t ? "--"
        : t.TotalSeconds < 1 ? "un momento"
        : t.TotalMinutes < 1 ? $"{t.Seconds} s"
        : t.TotalHours < 1 ? $"{t.Minutes} min {t.Seconds} s"
        : $"{(int)t.TotalHours} h {t.Minutes} min";

    /// <summary>Se enseña en la hora local, en el formato corto del sistema. Sin fecha, no se
    /// enseña nada.</summary>
    public static string Fecha(DateTimeOffset? fecha)
        => fecha is not { } f ? string.Empty : f.LocalDateTime.ToString("g", CultureInfo.CurrentCulture);

    public static string Crc(uint valor, bool tiene)
        => tiene ? valor.ToString("X8", CultureInfo.InvariantCulture) : string.Empty;
}

/// <summary>Un segmento de la barra de rutas: una carpeta dentro del archivo, y si es la última.</summary>
public readonly record struct MigaDePan(NodoDeCarpeta Nodo, bool EsUltima)
{
    /// <summary>Para mostrarlo tal cual en la barra.</summary>
    public string Nombre => Nodo.Nombre;
}

/// <summary>
/// Una carpeta del árbol del archivo: una ruta, coincida o no con entradas suyas, para poder
/// ramificarlo por niveles aunque alguno de sus tramos no viniera en la lista.
/// </summary>
public sealed partial class NodoDeCarpeta : ObservableObject
{
    public NodoDeCarpeta(string nombre, string ruta)
    {
        Nombre = nombre;
        Ruta = ruta;
        // The root has the empty path, so it starts expanded and every other node starts
        // collapsed.
        _desplegado = ruta.Length == 0;
    }

    public string Nombre { get; }
    public string Ruta { get; }
    /// <summary>Los archivos que cuelgan de aquí, en cualquier nivel.</summary>
    public int Archivos { get; private set; }
    public NodoDeCarpeta? Padre { get; private set; }
    public ObservableCollection<NodoDeCarpeta> Hijos { get; } = new();

    /// <summary>Para no dejar la carpeta que se busca oculta dentro de otra sin mostrar.</summary>
    public void DesplegarElCamino()
    {
        // Starts at the parent: the node itself keeps its state, and only the ancestors are
        // expanded.
        for (NodoDeCarpeta? n = Padre; n is not null; n = n.Padre)
        {
            n.Desplegado = true;
        }
    }

    /// <summary>Construye el árbol a partir de la lista plana de entradas.</summary>
    public static NodoDeCarpeta Construir(IEnumerable<ArchiveEntry> entradas, string nombreDeLaRaiz)
    {
        ArgumentNullException.ThrowIfNull(entradas);
        var raiz = new NodoDeCarpeta(nombreDeLaRaiz, string.Empty);
        // Ordinal keys, so paths that differ only by case become separate nodes.
        var porRuta = new Dictionary<string, NodoDeCarpeta>(StringComparer.Ordinal) { [string.Empty] = raiz };

        foreach (ArchiveEntry entrada in entradas)
        {
            // A directory entry becomes its own node, trailing slash removed; a file only makes
            // sure its containing folder exists, so folders missing from the list still get a
            // node.
            string ruta = entrada.EsDirectorio ? entrada.Ruta.TrimEnd('/') : Carpeta(entrada.Ruta);
            NodoDeCarpeta nodo = Asegurar(porRuta, ruta);
            if (!entrada.EsDirectorio)
            {
                // Every file counts once in its folder and in each ancestor up to the root, which
                // is why Archivos covers all levels below a folder.
                for (NodoDeCarpeta? n = nodo; n is not null; n = n.Padre)
                {
                    n.Archivos++;
                }
            }
        }

        Ordenar(raiz);
        return raiz;
    }

    private static NodoDeCarpeta Asegurar(Dictionary<string, NodoDeCarpeta> porRuta, string ruta)
    {
        if (porRuta.TryGetValue(ruta, out NodoDeCarpeta? existente))
        {
            return existente;
        }

        // Missing ancestors are created first by recursion, so each node is added under a parent
        // that already exists in the dictionary.
        string padre = Carpeta(ruta);
        NodoDeCarpeta padreNodo = Asegurar(porRuta, padre);
        var nodo = new NodoDeCarpeta(ruta.Contains('/', StringComparison.Ordinal) ? ruta[(ruta.LastIndexOf('/') + 1)..] : ruta, ruta) { Padre = padreNodo };
        padreNodo.Hijos.Add(nodo);
        porRuta[ruta] = nodo;
        return nodo;
    }

    private static string Carpeta(string ruta)
        => ruta.LastIndexOf('/') is > 0 and var i ? ruta[..i] : string.Empty;

    private static void Ordenar(NodoDeCarpeta nodo)
    {
        // Sorted by display name, ignoring case, in the current culture; the rebuild clears and
        // refills each level so the bound ObservableCollection ends up in this order, and
        // recursion sorts every level below too.
        List<NodoDeCarpeta> ordenados = nodo.Hijos.OrderBy(h => h.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
        nodo.Hijos.Clear();
        foreach (NodoDeCarpeta hijo in ordenados)
        {
            nodo.Hijos.Add(hijo);
            Ordenar(hijo);
        }
    }

    /// Sólo la raíz arranca desplegada.
    [ObservableProperty] private bool _desplegado;
}

/// <summary>
/// Estado de una tarea larga: barra de progreso, velocidad, pausa, cancelar.
/// </summary>
public sealed partial class ProgresoViewModel : ObservableObject, IDisposable
{
    private readonly CancellationTokenSource _cancelacion = new();
    private readonly PuertaDePausa _puerta;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TextoDePausa))] private bool _enPausa;
    [ObservableProperty] private bool _enSegundoPlano;
    [ObservableProperty] private string _entradaActual = string.Empty;
    [ObservableProperty] private double _porcentaje;
    [ObservableProperty] private bool _indeterminado = true;
    [ObservableProperty] private string _velocidad = "--";
    [ObservableProperty] private string _ratio = "--";
    [ObservableProperty] private string _restante = "--";
    [ObservableProperty] private string _totales = string.Empty;

    public ProgresoViewModel(string titulo, Action<ArchiveProgress> alAvanzar, Textos? textos = null)
    {
        ArgumentNullException.ThrowIfNull(alAvanzar);
        Titulo = titulo;
        T = textos ?? IdiomasDeDravoRio.TextosDe(IdiomasDeDravoRio.DelSistema());
        _puerta = new PuertaDePausa(
            avance =>
            {
                alAvanzar(avance);
                // The caller's callback runs first, then this view model's fields are refreshed,
                // on every report that passes the gate.
                Actualizar(avance);
            },
            _cancelacion.Token);
    }

    public string Titulo { get; }
    /// <summary>Textos del diálogo, según el idioma de la app.</summary>
    public Textos T { get; }
    public IProgress<ArchiveProgress> Progreso => _puerta;
    public CancellationToken Cancelacion => _cancelacion.Token;

    /// <summary>Texto del botón de pausa, según el estado.</summary>
    public string TextoDePausa => EnPausa ? T.Reanudar : T.Pausar;

    /// <summary>Se pide seguir la tarea en segundo plano.</summary>
    public event EventHandler? PasarASegundoPlano;

    /// <summary>Acabó la tarea.</summary>
    public event EventHandler? Terminada;

    [RelayCommand]
    private void AlternarPausa()
    {
        _puerta.Alternar();
        // Read back from the gate rather than flipping the flag here, so the button text follows
        // the gate's real state.
        EnPausa = _puerta.EnPausa;
    }

    [RelayCommand]
    private void SegundoPlano()
    {
        EnSegundoPlano = true;
        PasarASegundoPlano?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancelar()
    {
        // Resume before cancelling so a task held at the pause gate can see the cancellation
        // instead of staying blocked.
        _puerta.Reanudar();
        _cancelacion.Cancel();
    }

    /// <summary>Avisa de que la tarea acabó.</summary>
    public void Terminar() => Terminada?.Invoke(this, EventArgs.Empty);

    private void Actualizar(ArchiveProgress avance)
    {
        EntradaActual = avance.EntradaActual;
        if (avance.Porcentaje is { } p)
        {
            // The bar leaves indeterminate mode only when a percentage arrives; later reports
            // without one keep the last percentage shown.
            Indeterminado = false;
            Porcentaje = p;
        }

        Velocidad = Formato.Velocidad(avance.BytesPorSegundo);
        Restante = Formato.Restante(avance.Restante);
        // With a known total it shows "processed of total"; otherwise just the count processed.
        Totales = avance.TotalEntradas > 0
            ? $"{avance.EntradasProcesadas} de {avance.TotalEntradas} - {Formato.Tamano(avance.BytesTotales)}"
            : $"{avance.EntradasProcesadas} entrada(s) - {Formato.Tamano(avance.BytesTotales)}";
    }

    /// <summary>El ratio sólo tiene sentido al acabar, cuando ya se conoce el tamaño escrito.</summary>
    public void FijarRatio(long original, long resultado)
    {
        // Negative savings are clamped to 0: 1000 bytes that become 400 show "60.0 %", and 1000
        // that become 1200 show "0.0 %". A zero or negative original shows "--".
        Ratio = original <= 0 ? "--" : Formato.Ratio(Math.Max(0, (1 - (double)resultado / original) * 100));
    }

    public void Dispose()
    {
        // The gate is disposed before the token source whose token it was given.
        _puerta.Dispose();
        _cancelacion.Dispose();
    }
}
