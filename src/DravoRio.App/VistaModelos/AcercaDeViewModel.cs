using System.Reflection;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoRio.App.Idiomas;
using DravoRio.App.Servicios;

namespace DravoRio.App.VistaModelos;

public sealed partial class AcercaDeViewModel : ObservableObject
{
    private readonly Action<string> _copiarAlPortapapeles;
    private readonly Action<string> _abrirEnElNavegador;
    private readonly BuscadorDeActualizaciones _buscador;

    [ObservableProperty]
    private string _estadoDeActualizaciones;

    [ObservableProperty]
    private bool _comprobando;

    [ObservableProperty]
    private string? _fichaDeLaVersion;

    [ObservableProperty]
    private IReadOnlyList<string> _novedades = Array.Empty<string>();

    public AcercaDeViewModel(
        Textos textos,
        Action<string>? copiarAlPortapapeles = null,
        Action<string>? abrirEnElNavegador = null,
        BuscadorDeActualizaciones? buscador = null)
    {
        T = textos ?? throw new ArgumentNullException(nameof(textos));
        // A missing callback becomes a no-op, so the copy and open commands can be invoked without
        // null checks.
        _copiarAlPortapapeles = copiarAlPortapapeles ?? (_ => { });
        _abrirEnElNavegador = abrirEnElNavegador ?? (_ => { });
        // DRAVORIO_ACTUALIZACIONES points the check at another store (e.g. the local stand-in in
        // stubs/servidor-de-versiones); unset or empty keeps the default address.
        _buscador = buscador ?? new BuscadorDeActualizaciones(BuscadorDeActualizaciones.ClientePorOmision(),
            Environment.GetEnvironmentVariable("DRAVORIO_ACTUALIZACIONES") is { Length: > 0 } direccion ? direccion : null);
        // Copies the static list into this instance's own array.
        Componentes = [.. ComponentesQueSeDistribuyen];
        // Until a check runs, the status shows the not-yet-checked text.
        _estadoDeActualizaciones = T.AcercaSinComprobar;
    }

    /// <summary>Los textos en el idioma elegido.</summary>
    public Textos T { get; }

    /// <summary>Lo que DravoRio lleva dentro, con su ficha y su licencia.</summary>
    public IReadOnlyList<ComponenteDeTerceros> Componentes { get; }

    public static string Producto => "DravoRio";

    /// <summary>
    /// Recomputed on each read. It fills the localized template with the assembly version and the
    /// build stamp.
    /// </summary>
    public string Version => string.Format(
        System.Globalization.CultureInfo.CurrentCulture, T.AcercaVersion, VersionDelEnsamblado, Compilacion);

    public string Copyright => string.Format(
        System.Globalization.CultureInfo.CurrentCulture, T.AcercaCopyright, Anio);

    public string Autoria => T.AcercaAutoria;

    public string Resumen => T.AcercaResumen;

    /// <summary>
    /// La versión del programa, sin montar nada. Se calcula de nuevo cada vez, para que siga siendo
    /// cierta si la ventana sigue abierta y se recompila por debajo.
    /// </summary>
    public static string VersionDelEnsamblado
    {
        get
        {
            // Drops any build metadata after '+', so "1.4.2+abc123" becomes "1.4.2".
            var informacional = Propio.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion.Split('+')[0];

            // Falls back to the assembly version's first three parts (major.minor.build), and then
            // to a fixed string.
            return informacional ?? Propio.GetName().Version?.ToString(3) ?? "1.0.0";
        }
    }

    /// <summary>
    /// La compilación: el sello del ejecutable. Solo un código <i>para el informe</i>: el de
    /// actualizar DravoRio, que va por número de versión, no por este.
    /// </summary>
    public static string Compilacion
    {
        get
        {
            try
            {
                // Looks for the application's dll next to the base directory first; if it is
                // absent, it uses the running executable's path.
                var ruta = Path.Combine(AppContext.BaseDirectory, Propio.GetName().Name + ".dll");
                var disco = File.Exists(ruta) ? ruta : Environment.ProcessPath ?? string.Empty;

                // The stamp is the file's last-write time as eight invariant digits (year, month,
                // day), or "0" when no path was found.
                return disco.Length > 0
                    ? File.GetLastWriteTime(disco).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)
                    : "0";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Una IO que no te deja mirar no merece abortar el Acerca de: el código se queda en "0".
                return "0";
            }
        }
    }

    /// <summary>Lo que este programa lleva por dentro, para el informe y para poder decir de dónde salió.</summary>
    public string InformacionDelSistema => string.Join(Environment.NewLine,
    [
        $"{Producto} {VersionDelEnsamblado} (compilacion {Compilacion})",
        $"Sistema: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})",
        $"Tiempo de ejecucion: {RuntimeInformation.FrameworkDescription}",
        $"Procesadores: {Environment.ProcessorCount}",
        $"Cultura: {System.Globalization.CultureInfo.CurrentCulture.Name}",
        string.Empty,
        string.Join(Environment.NewLine, ComponentesQueSeDistribuyen.Select(c => c.Titulo + " - " + c.Licencia)),
    ]);

    [RelayCommand]
    private async Task BuscarActualizacionesAsync(CancellationToken ct)
    {
        // Resets every output before the await. This stops a previous run's link or news from
        // staying visible while this check is pending or after it fails.
        Comprobando = true;
        EstadoDeActualizaciones = T.AcercaComprobando;
        FichaDeLaVersion = null;
        Novedades = Array.Empty<string>();

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property updates below
            // run on that context too.
            var resultado = await _buscador.ComprobarAsync(VersionDelEnsamblado, ct).ConfigureAwait(true);
            EstadoDeActualizaciones = Describir(resultado);

            // The link and news are filled only for a newer release. Any other outcome leaves them
            // cleared.
            if (resultado.Estado == EstadoDeLaComprobacion.HayVersionNueva)
            {
                FichaDeLaVersion = resultado.VersionPublicada?.Ficha;
                // The news is chosen by the UI culture's two-letter language code.
                Novedades = [.. BuscadorDeActualizaciones.NovedadesDe(resultado.VersionPublicada,
                    System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)];
            }
        }
        finally
        {
            // Runs even on an exception or cancellation. The exception still propagates, but the
            // busy flag never sticks.
            Comprobando = false;
        }
    }

    private string Describir(Comprobacion resultado)
    {
        var c = System.Globalization.CultureInfo.CurrentCulture;

        // The guarded HayVersionNueva arm must stay above the unguarded one. Otherwise a release
        // with a date would get the no-date text. Any state other than the two named ones falls to
        // the could-not-check text, with an empty string when there is no Problema.
        return resultado.Estado switch
        {
            EstadoDeLaComprobacion.AlDia => string.Format(c, T.AcercaAlDia, VersionDelEnsamblado),

            EstadoDeLaComprobacion.HayVersionNueva when resultado.VersionPublicada is { Publicada: { } cuando } v
                => string.Format(c, T.AcercaHayVersion, v.Version, cuando.ToString("d", c)),

            EstadoDeLaComprobacion.HayVersionNueva => string.Format(c, T.AcercaHayVersionSinFecha,
                resultado.VersionPublicada?.Version ?? string.Empty),

            _ => string.Format(c, T.AcercaNoSePudoComprobar, resultado.Problema ?? string.Empty),
        };
    }

    /// <summary>
    /// The command can run only while HayFicha is true. Setting FichaDeLaVersion = null at the
    /// start of a check disables it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HayFicha))]
    private void VerLaFicha()
    {
        // Checks again inside the command, so an empty or null link never reaches the browser
        // callback.
        if (FichaDeLaVersion is { Length: > 0 } ficha)
        {
            _abrirEnElNavegador(ficha);
        }
    }

    public bool HayFicha => FichaDeLaVersion is { Length: > 0 };

    /// <summary>
    /// HayFicha is computed, not stored, so its change must be raised here by hand. The command's
    /// enabled state must also be refreshed here.
    /// </summary>
    partial void OnFichaDeLaVersionChanged(string? value)
    {
        OnPropertyChanged(nameof(HayFicha));
        VerLaFichaCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Builds the report text at the moment of copying, so it reflects the current build stamp and
    /// culture.
    /// </summary>
    [RelayCommand]
    private void CopiarInformacion() => _copiarAlPortapapeles(InformacionDelSistema);

    private static Assembly Propio => typeof(AcercaDeViewModel).Assembly;

    private static int Anio
    {
        get
        {
            var copyright = Propio.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;

            // Splitting on spaces, commas and parentheses isolates a year written as "(C) YYYY,"
            // or "(YYYY)". The first four-character token that parses as an integer wins.
            foreach (var v in copyright.Split(' ', ',', '(', ')'))
            {
                if (v.Length == 4 && int.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, out var n))
                {
                    return n;
                }
            }

            // Used when the attribute is missing or holds no four-character number.
            return 2026;
        }
    }

    /// <summary>Los componentes de terceros que se distribuyen con el programa.</summary>
    public static IReadOnlyList<ComponenteDeTerceros> ComponentesQueSeDistribuyen { get; } =
    [
        new ComponenteDeTerceros("Avalonia", "12.1.4", "MIT"),
        new ComponenteDeTerceros("Avalonia.Desktop", "12.1.4", "MIT"),
        new ComponenteDeTerceros("Avalonia.Themes.Fluent", "12.1.4", "MIT"),
        new ComponenteDeTerceros("Avalonia.Fonts.Inter", "12.1.4", "MIT / OFL-1.1"),
        new ComponenteDeTerceros("CommunityToolkit.Mvvm", "8.4.2", "MIT"),
        new ComponenteDeTerceros("SharpCompress", "1.0.0", "MIT"),
        new ComponenteDeTerceros("DiscUtils.Iso9660", "0.16.13", "MIT"),
        new ComponenteDeTerceros("Microsoft.Extensions.Logging.Abstractions", "8.0.2", "MIT"),
        new ComponenteDeTerceros("Microsoft.Extensions.Logging", "8.0.1", "MIT"),
        new ComponenteDeTerceros("Microsoft.Extensions.Logging.Console", "8.0.1", "MIT"),
        new ComponenteDeTerceros("System.CommandLine", "2.0.13", "MIT"),
    ];
}
