using System.Runtime.Versioning;
using Microsoft.Win32;

namespace DravoRio.Shell.Windows;

/// <summary>
/// Integración con el Explorador de Windows a través del registro del usuario
/// (<c>HKEY_CURRENT_USER\Software\Classes</c>): no hace falta ser administrador.
/// </summary>
/// <remarks>
/// Cada tipo recibe un identificador propio (<c>DravoRio.zip</c>…) con su descripción, su icono y
/// la orden de abrir; la extensión lo anuncia en <c>OpenWithProgids</c>, así DravoRio aparece en
/// "Abrir con" sin quitar el programa predeterminado del usuario. Las acciones del menú contextual van en
/// <c>SystemFileAssociations</c>, donde el Explorador las muestra sea cual sea el programa predeterminado.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class IntegracionDeWindows : IIntegracionDeEscritorio
{
    private const string Clases = @"Software\Classes";

    /// <summary>Las mismas tres acciones que los menus de Linux: identificador, etiqueta visible y argumentos.</summary>
    private static readonly (string Id, string Etiqueta, string Orden)[] Acciones =
    [
        ("extraer",    "Extraer aqui con DravoRio",           "x \"%1\""),
        ("extraer-en", "Extraer en una carpeta con DravoRio", "x \"%1\" --en-carpeta"),
        ("probar",     "Comprobar con DravoRio",              "t \"%1\""),
    ];

    public string Nombre => "Registro de Windows";

    public bool Disponible => OperatingSystem.IsWindows();

    public Task<ResultadoDeIntegracion> InstalarAsync(OpcionesDeIntegracion opciones, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        var pasos = new List<PasoDeIntegracion>();
        var avisos = new List<string>();
        string ejecutable = Path.GetFullPath(opciones.RutaDelEjecutable);
        string? interfaz = opciones.RutaDeLaInterfaz ?? BuscarLaInterfazJuntoA(ejecutable);
        string abrir = interfaz is { Length: > 0 } ? $"\"{interfaz}\" \"%1\"" : $"\"{ejecutable}\" l \"%1\"";

        if (opciones.ParaTodos)
        {
            avisos.Add("Se ha pedido instalar para todos los usuarios, pero DravoRio siempre escribe en HKEY_CURRENT_USER: asi no hace falta ser administrador ni para instalar ni para desinstalar.");
        }

        if (opciones.Asociaciones && opciones.CarpetaDeIconos is not { Length: > 0 })
        {
            avisos.Add("No se indico la carpeta de iconos: el Explorador usara uno generico.");
        }

        foreach (TipoAsociable tipo in TiposDeArchivo.Todos)
        {
            ct.ThrowIfCancellationRequested();
            string progId = IdentificadorDe(tipo);
            if (opciones.Asociaciones)
            {
                Escribir(opciones, pasos, $"Tipo {tipo.Extension} ({tipo.Descripcion})", $@"{Clases}\{progId}", clave =>
                {
                    clave.SetValue(null, tipo.Descripcion);
                    if (opciones.CarpetaDeIconos is { Length: > 0 } iconos)
                    {
                        using RegistryKey icono = clave.CreateSubKey("DefaultIcon");
                        icono.SetValue(null, Path.Combine(Path.GetFullPath(iconos), "filetypes", TiposDeArchivo.ArchivoDeIcono(tipo)));
                    }

                    using RegistryKey orden = clave.CreateSubKey(@"shell\open\command");
                    orden.SetValue(null, abrir);
                });
                Escribir(opciones, pasos, $"Abrir con DravoRio ({tipo.Extension})", $@"{Clases}\{tipo.Extension}", clave =>
                {
                    clave.SetValue("Content Type", tipo.Mime);
                    using RegistryKey lista = clave.CreateSubKey("OpenWithProgids");
                    lista.SetValue(progId, string.Empty);
                });
            }

            if (opciones.MenuContextual)
            {
                foreach ((string id, string etiqueta, string argumentos) in Acciones)
                {
                    Escribir(opciones, pasos, $"Menu contextual: {etiqueta} ({tipo.Extension})", MenuDe(tipo, id), clave =>
                    {
                        clave.SetValue("MUIVerb", etiqueta);
                        using RegistryKey orden = clave.CreateSubKey("command");
                        orden.SetValue(null, $"\"{ejecutable}\" {argumentos}");
                    });
                }
            }
        }

        if (!opciones.Simular && pasos.Count > 0)
        {
            NativeMethods.SHChangeNotify(NativeMethods.ShcneAssocchanged, NativeMethods.ShcnfIdlist, 0, 0);
        }

        return Task.FromResult(new ResultadoDeIntegracion(Nombre, pasos, avisos, opciones.Simular));
    }

    public Task<ResultadoDeIntegracion> DesinstalarAsync(OpcionesDeIntegracion opciones, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        var pasos = new List<PasoDeIntegracion>();
        var avisos = new List<string>();
        using RegistryKey? clases = Registry.CurrentUser.OpenSubKey(Clases, writable: !opciones.Simular);
        foreach (TipoAsociable tipo in TiposDeArchivo.Todos)
        {
            ct.ThrowIfCancellationRequested();
            string progId = IdentificadorDe(tipo);
            if (clases?.OpenSubKey(progId) is { } propia)
            {
                propia.Dispose();
                if (!opciones.Simular)
                {
                    clases.DeleteSubKeyTree(progId, throwOnMissingSubKey: false);
                }

                pasos.Add(new PasoDeIntegracion("Borrar", $@"HKCU\{Clases}\{progId}"));
            }

            using RegistryKey? lista = clases?.OpenSubKey($@"{tipo.Extension}\OpenWithProgids", writable: !opciones.Simular);
            if (lista?.GetValue(progId) is not null)
            {
                if (!opciones.Simular)
                {
                    lista.DeleteValue(progId, throwOnMissingValue: false);
                }

                pasos.Add(new PasoDeIntegracion("Quitar de Abrir con", $@"HKCU\{Clases}\{tipo.Extension}\OpenWithProgids"));
            }

            foreach (string menu in MenusInstalados(tipo))
            {
                if (!opciones.Simular)
                {
                    Registry.CurrentUser.DeleteSubKeyTree(menu, throwOnMissingSubKey: false);
                }

                pasos.Add(new PasoDeIntegracion("Borrar", @"HKCU\" + menu));
            }
        }

        if (!opciones.Simular && pasos.Count > 0)
        {
            NativeMethods.SHChangeNotify(NativeMethods.ShcneAssocchanged, NativeMethods.ShcnfIdlist, 0, 0);
        }

        if (pasos.Count == 0)
        {
            avisos.Add("No habia nada de DravoRio instalado en el registro.");
        }

        return Task.FromResult(new ResultadoDeIntegracion(Nombre, pasos, avisos, opciones.Simular));
    }

    public Task<EstadoDeIntegracion> ConsultarAsync(CancellationToken ct = default)
    {
        var asociaciones = new List<string>();
        var detalles = new List<string>();
        using RegistryKey? clases = Registry.CurrentUser.OpenSubKey(Clases);
        foreach (TipoAsociable tipo in TiposDeArchivo.Todos)
        {
            using RegistryKey? propia = clases?.OpenSubKey(IdentificadorDe(tipo));
            if (propia is not null)
            {
                asociaciones.Add(tipo.Extension);
                detalles.Add($@"Presente: HKCU\{Clases}\{IdentificadorDe(tipo)}");
            }

            // A menu left on its own still counts as installed, but it adds no association.
            detalles.AddRange(MenusInstalados(tipo).Select(menu => @"Presente: HKCU\" + menu));
        }

        bool instalado = detalles.Count > 0;
        if (!instalado)
        {
            detalles.Add($@"No hay nada instalado en HKCU\{Clases}.");
        }

        return Task.FromResult(new EstadoDeIntegracion(Nombre, instalado, asociaciones, detalles));
    }

    /// <summary>"DravoRio.zip", "DravoRio.tar.gz"…: one identifier per extension.</summary>
    private static string IdentificadorDe(TipoAsociable tipo) => TiposDeArchivo.Identificador + tipo.Extension;

    /// <summary>La clave de una acción del menú contextual para la extensión, la tenga quien la tenga.</summary>
    private static string MenuDe(TipoAsociable tipo, string id) => $@"{Clases}\SystemFileAssociations\{tipo.Extension}\shell\{id}";

    /// <summary>Las claves de las acciones del menú contextual de la extensión que están en el registro.</summary>
    private static IEnumerable<string> MenusInstalados(TipoAsociable tipo)
        => Acciones.Select(accion => MenuDe(tipo, accion.Id)).Where(clave =>
        {
            using RegistryKey? menu = Registry.CurrentUser.OpenSubKey(clave);
            return menu is not null;
        });

    /// <summary>Busca "DravoRio.exe" (la interfaz gráfica) junto a la consola.</summary>
    private static string? BuscarLaInterfazJuntoA(string consola)
    {
        string candidata = Path.Combine(Path.GetDirectoryName(consola) ?? string.Empty, "DravoRio.exe");
        return File.Exists(candidata) && !string.Equals(candidata, consola, StringComparison.OrdinalIgnoreCase) ? candidata : null;
    }

    /// <summary>Escribe una clave bajo HKCU salvo al simular; el paso se anota en los dos casos.</summary>
    private static void Escribir(OpcionesDeIntegracion opciones, List<PasoDeIntegracion> pasos, string que, string subclave, Action<RegistryKey> rellenar)
    {
        if (!opciones.Simular)
        {
            using RegistryKey clave = Registry.CurrentUser.CreateSubKey(subclave);
            rellenar(clave);
        }

        pasos.Add(new PasoDeIntegracion(que, @"HKCU\" + subclave));
    }
}
