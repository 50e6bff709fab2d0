/*
 * Installs, removes and inspects DravoRio's desktop integration for XDG desktops by writing plain
 * files under the user's data directory, which is resolved by Datos on every access. InstalarAsync
 * and DesinstalarAsync collect every file written, deleted or command run as a PasoDeIntegracion,
 * plus warnings. When OpcionesDeIntegracion.Simular is set, they still record every step but touch
 * nothing on disk. The Acciones table is shared by the Dolphin menu, the Nautilus scripts and
 * ArchivosQueSeInstalan, so uninstalling and querying find exactly the script files installing
 * created. The cache-refresh commands run only after the files they index are in place.
 */
using System.Text;

namespace DravoRio.Shell.Linux;

/// <summary>
/// Integración con los escritorios que siguen las especificaciones XDG:
/// GNOME (Files, Nautilus) y KDE Plasma (Dolphin).
/// </summary>
/// <remarks>
/// <para>
/// Es el mismo mecanismo que usa cualquier aplicación de Linux para enseñarse en el menú:
/// <c>~/.local/share/applications/dravorio.desktop</c>, un tipo MIME propio y sus iconos.
/// No necesita servicios gráficos, <c>dbus</c> ni privilegios: basta con escribir en el HOME del usuario.
/// </para>
/// <para>
/// Dolphin lee sus menús de servicio en <c>$XDG_DATA_HOME/kio/servicemenus</c> y Nautilus sus guiones en
/// <c>$XDG_DATA_HOME/nautilus/scripts</c>. Por eso también se generan esas rutas.
/// </para>
/// <para>
/// <c>update-desktop-database</c> y <c>update-mime-database</c> solo refrescan una caché; si no están no
/// pasa nada.
/// </para>
/// </remarks>
public sealed class IntegracionDeLinux : IIntegracionDeEscritorio
{
    /// <summary>
    /// The same file name is used both as the application entry under applications and as the
    /// Dolphin service menu under kio/servicemenus.
    /// </summary>
    private const string NombreDelDesktop = "dravorio.desktop";

    public string Nombre => "Escritorio de Linux (XDG)";

    public bool Disponible => OperatingSystem.IsLinux();

    private static string Datos
    {
        get
        {
            // An unset or empty XDG_DATA_HOME falls back to UserProfile/.local/share, so a home of
            // /home/u resolves to /home/u/.local/share.
            string? variable = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            return variable is { Length: > 0 } ? variable : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        }
    }

    /// <summary>
    /// Id names the Dolphin action section and Fichero is both its visible label and the Nautilus
    /// script file name. Orden holds the console arguments, with %f standing for the selected file.
    /// </summary>
    private static readonly (string Id, string Fichero, string Orden)[] Acciones =
    [
        ("extraer",    "Extraer aqui con DravoRio",               "x %f"),
        ("extraer-en", "Extraer en una carpeta con DravoRio",     "x %f --en-carpeta"),
        ("probar",     "Comprobar con DravoRio",                  "t %f"),
    ];

    public async Task<ResultadoDeIntegracion> InstalarAsync(OpcionesDeIntegracion opciones, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        var pasos = new List<PasoDeIntegracion>();
        var avisos = new List<string>();
        // The executable path is made absolute because the generated entries and scripts are run
        // later from an unknown working directory.
        string ejecutable = Path.GetFullPath(opciones.RutaDelEjecutable);

        if (opciones.ParaTodos)
        {
            // ParaTodos has no other effect here; everything below still goes into the current
            // user's Datos.
            avisos.Add("Se ha pedido instalar para todos los usuarios, pero DravoRio siempre escribe en ~/.local/share: asi no hace falta root ni para instalar ni para desinstalar.");
        }

        if (opciones.Asociaciones)
        {
            // An explicitly given interface path wins, and only when it is null does the lookup
            // beside the console run.
            await EscribirAsync(Path.Combine(Datos, "applications", NombreDelDesktop),
                EntradaDeEscritorio(ejecutable, opciones.RutaDeLaInterfaz ?? BuscarLaInterfazJuntoA(ejecutable)), opciones, pasos, "Entrada de aplicacion", ct).ConfigureAwait(false);
            await EscribirAsync(Path.Combine(Datos, "mime", "packages", "dravorio.xml"), PaqueteMime(), opciones, pasos, "Tipo MIME propio (.orr)", ct).ConfigureAwait(false);
            CopiarIconos(opciones, pasos, avisos);
        }

        if (opciones.MenuContextual)
        {
            await EscribirAsync(Path.Combine(Datos, "kio", "servicemenus", NombreDelDesktop),
                MenuDeDolphin(ejecutable), opciones, pasos, "Menu contextual de Dolphin", ct).ConfigureAwait(false);
            // Nautilus gets one executable script per entry in Acciones rather than a single file.
            await EscribirGuionesDeNautilusAsync(ejecutable, opciones, pasos, ct).ConfigureAwait(false);
            avisos.Add("Thunar y PCManFM no leen ninguno de estos dos formatos: sus acciones personalizadas se anaden desde su propia ventana de preferencias.");
        }

        // The refresh commands index the directories just written, so they must come after the
        // writes and are skipped in a simulation, where nothing was written.
        if (!opciones.Simular)
        {
            EjecutarActualizacion("update-desktop-database", Path.Combine(Datos, "applications"), pasos);
            EjecutarActualizacion("update-mime-database", Path.Combine(Datos, "mime"), pasos);
        }

        return new ResultadoDeIntegracion(Nombre, pasos, avisos, opciones.Simular);
    }

    public Task<ResultadoDeIntegracion> DesinstalarAsync(OpcionesDeIntegracion opciones, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        var pasos = new List<PasoDeIntegracion>();
        var avisos = new List<string>();

        // In a simulation, Borrar still reports files that exist without deleting them, so the
        // steps list what a real run would remove.
        foreach (string ruta in ArchivosQueSeInstalan())
        {
            if (Borrar(ruta, opciones.Simular))
            {
                pasos.Add(new PasoDeIntegracion("Borrar", ruta));
            }
        }

        foreach (string ruta in IconosInstalados())
        {
            if (Borrar(ruta, opciones.Simular))
            {
                pasos.Add(new PasoDeIntegracion("Borrar icono", ruta));
            }
        }

        // The caches are refreshed only when something was actually deleted; an uninstall that
        // finds nothing runs no external program.
        if (!opciones.Simular && pasos.Count > 0)
        {
            EjecutarActualizacion("update-desktop-database", Path.Combine(Datos, "applications"), pasos);
            EjecutarActualizacion("update-mime-database", Path.Combine(Datos, "mime"), pasos);
        }

        if (pasos.Count == 0)
        {
            avisos.Add("No habia nada de DravoRio instalado en el escritorio.");
        }

        return Task.FromResult(new ResultadoDeIntegracion(Nombre, pasos, avisos, opciones.Simular));
    }

    public Task<EstadoDeIntegracion> ConsultarAsync(CancellationToken ct = default)
    {
        var asociaciones = new List<string>();
        var detalles = new List<string>();
        string desktop = Path.Combine(Datos, "applications", NombreDelDesktop);
        // The application entry alone decides whether associations are reported: its presence
        // lists every known extension as associated.
        bool instalado = File.Exists(desktop);
        if (instalado)
        {
            asociaciones.AddRange(TiposDeArchivo.Todos.Select(t => t.Extension));
            detalles.Add("Entrada de aplicacion: " + desktop);
        }

        // Skip(1) drops the application entry, which ArchivosQueSeInstalan yields first and which
        // was already checked above. Any leftover file still marks the integration as installed.
        foreach (string ruta in ArchivosQueSeInstalan().Skip(1))
        {
            if (File.Exists(ruta))
            {
                instalado = true;
                detalles.Add("Presente: " + ruta);
            }
        }

        if (!instalado)
        {
            detalles.Add("No hay nada instalado en " + Datos + ".");
        }

        return Task.FromResult(new EstadoDeIntegracion(Nombre, instalado, asociaciones, detalles));
    }

    // ----- Archivos ----------------------------------------------------------------------------

    private static string EntradaDeEscritorio(string ejecutable, string? interfaz)
    {
        // Distinct keeps a MIME type shared by several file types from being listed twice in
        // MimeType.
        string tipos = string.Join(';', TiposDeArchivo.Todos.Select(t => t.Mime).Distinct(StringComparer.Ordinal));
        bool conInterfaz = interfaz is { Length: > 0 };
        // With a graphical interface, Exec opens it directly with the file and no terminal.
        // Otherwise the console is launched with l %f inside a terminal. The raw literal drops its
        // final newline, so one is appended.
        return $"""
            [Desktop Entry]
            Type=Application
            Name=DravoRio
            GenericName=Compresor de archivos
            Comment=Comprime y extrae archivos ZIP, 7z, tar, RAR e ISO
            Exec={(conInterfaz ? ComillasDeExec(interfaz!) + " %f" : ComillasDeExec(ejecutable) + " l %f")}
            Icon=dravorio
            Terminal={(conInterfaz ? "false" : "true")}
            Categories=Utility;Archiving;Compression;
            MimeType={tipos};
            Keywords=zip;7z;tar;rar;comprimir;extraer;archivo;
            """ + "\n";
    }

    /// <summary>Busca "DravoRio" (la interfaz gráfica) junto a la consola.</summary>
    private static string? BuscarLaInterfazJuntoA(string consola)
    {
        // Only the exact file name DravoRio in the console's own directory is considered. A
        // missing directory yields null, which leaves the entry launching the console.
        string? carpeta = Path.GetDirectoryName(Path.GetFullPath(consola));
        if (carpeta is null || !Directory.Exists(carpeta))
        {
            return null;
        }

        string? candidata = Directory.EnumerateFiles(carpeta).FirstOrDefault(
            r => string.Equals(Path.GetFileName(r), "DravoRio", StringComparison.Ordinal));
        // The file must be named exactly "DravoRio" (ordinal, case-sensitive). It is discarded
        // when it is the console itself, which stops the entry from launching the console as if it
        // were the graphical interface.
        return candidata is null || string.Equals(Path.GetFullPath(candidata), Path.GetFullPath(consola), StringComparison.Ordinal) ? null : candidata;
    }

    /// <summary>
    /// A separate MIME type is declared only for *.orr. The other extensions use MIME types taken
    /// from TiposDeArchivo.
    /// </summary>
    private static string PaqueteMime() => """
        <?xml version="1.0" encoding="UTF-8"?>
        <mime-info xmlns="http://www.freedesktop.org/standards/shared-mime-info">
          <mime-type type="application/x-dravorio-recovery">
            <comment>Registro de recuperacion de DravoRio</comment>
            <comment xml:lang="en">DravoRio recovery record</comment>
            <glob pattern="*.orr"/>
            <icon name="dravorio-orr"/>
          </mime-type>
        </mime-info>
        """ + "\n";

    /// <summary>
    /// The main section stays hidden from application menus via NoDisplay and lists the action ids
    /// joined by semicolons. X-KDE-Submenu groups the actions under one DravoRio submenu, and each
    /// action then gets its own Desktop Action section.
    /// </summary>
    private static string MenuDeDolphin(string ejecutable)
    {
        string tipos = string.Join(';', TiposDeArchivo.Todos.Select(t => t.Mime).Distinct(StringComparer.Ordinal));
        var sb = new StringBuilder();
        sb.Append($"[Desktop Entry]\nType=Application\nName=DravoRio\nComment=Acciones de DravoRio en el menu contextual\n"
                  + $"Icon=dravorio\nExec={ComillasDeExec(ejecutable)} l %f\nNoDisplay=true\nMimeType={tipos};\n"
                  + $"Actions={string.Join(';', Acciones.Select(a => a.Id))};\nX-KDE-Submenu=DravoRio\n");
        foreach ((string id, string fichero, string orden) in Acciones)
        {
            sb.Append($"\n[Desktop Action {id}]\nName={fichero}\nIcon=dravorio\nExec={ComillasDeExec(ejecutable)} {orden}\n");
        }

        return sb.ToString();
    }

    private static async Task EscribirGuionesDeNautilusAsync(string ejecutable, OpcionesDeIntegracion opciones, List<PasoDeIntegracion> pasos, CancellationToken ct)
    {
        string carpeta = Path.Combine(Datos, "nautilus", "scripts");
        foreach ((string id, string fichero, string orden) in Acciones)
        {
            string ruta = Path.Combine(carpeta, fichero);
            // The Exec placeholder %f becomes the quoted shell variable, so x %f turns into x
            // "$archivo" and each selected path is passed as one argument even with spaces.
            string argumento = orden.Replace("%f", "\"$archivo\"", StringComparison.Ordinal);
            string guion = $"""
                #!/bin/sh
                # Guion de Nautilus generado por 'dravorio shell install' ({id}).
                # Nautilus pasa la seleccion en NAUTILUS_SCRIPT_SELECTED_FILE_PATHS, una ruta por linea.
                printf '%s\n' "$NAUTILUS_SCRIPT_SELECTED_FILE_PATHS" | while IFS= read -r archivo; do
                    [ -n "$archivo" ] || continue
                    {ComillasDeShell(ejecutable)} {argumento}
                done
                printf '\nPulsa Intro para cerrar.\n'
                read -r _
                """ + "\n";
            await EscribirAsync(ruta, guion, opciones, pasos, "Guion de Nautilus", ct).ConfigureAwait(false);
            // The mode is set only on a script that was really written, which rules out
            // simulations and failed writes.
            if (!opciones.Simular && File.Exists(ruta))
            {
                HacerEjecutable(ruta);
            }
        }
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'' to close the quote,
    /// add an escaped quote and reopen. For example, /opt/it's becomes '/opt/it'\''s'.
    /// </summary>
    private static string ComillasDeShell(string valor) => "'" + valor.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Entrecomilla una ruta para la clave Exec de un .desktop, de modo que una ruta con espacios
    /// llegue como un solo argumento.
    /// </summary>
    private static string ComillasDeExec(string ruta) => "\"" + string.Concat(ruta.Select(c => c switch
    {
        // Inside quotes ", `, $ and \ take a backslash; the string escape of the file doubles
        // every backslash again, and a literal % is written %%.
        '"' or '`' or '$' => "\\\\" + c,
        '\\' => "\\\\\\\\",
        '%' => "%%",
        _ => c.ToString(),
    })) + "\"";

    private static void CopiarIconos(OpcionesDeIntegracion opciones, List<PasoDeIntegracion> pasos, List<string> avisos)
    {
        string? origen = opciones.CarpetaDeIconos;
        // Missing icons are only a warning: the entry still references Icon=dravorio and the
        // desktop falls back to a generic icon.
        if (origen is not { Length: > 0 })
        {
            avisos.Add("No se indico la carpeta de iconos: el escritorio usara uno generico.");
            return;
        }

        string hicolor = Path.Combine(origen, "hicolor");
        if (!Directory.Exists(hicolor))
        {
            avisos.Add("No existe " + hicolor + ". Genera los iconos con 'dotnet run --project tools/DravoRio.IconGen'.");
            return;
        }

        string destino = Path.Combine(Datos, "icons", "hicolor");
        int copiados = 0;
        foreach (string archivo in Directory.EnumerateFiles(hicolor, "*", SearchOption.AllDirectories))
        {
            // Keeping the path relative to hicolor preserves its size and category subfolders in
            // the destination theme.
            string relativo = Path.GetRelativePath(hicolor, archivo);
            string ruta = Path.Combine(destino, relativo);
            if (!opciones.Simular)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
                // Overwriting lets a reinstall replace icons from an earlier install.
                File.Copy(archivo, ruta, overwrite: true);
            }

            // The counter also advances in a simulation, so the step reports how many icons would
            // be copied.
            copiados++;
        }

        pasos.Add(new PasoDeIntegracion($"Copiar {copiados} icono(s)", destino));
    }

    /// <summary>
    /// Enumeration is lazy and yields nothing when the icon theme directory does not exist yet, so
    /// uninstalling never fails on it.
    /// </summary>
    private static IEnumerable<string> IconosInstalados()
    {
        string raiz = Path.Combine(Datos, "icons", "hicolor");
        if (!Directory.Exists(raiz))
        {
            yield break;
        }

        // Every icon DravoRio ships is named dravorio*: the application's and each type's (dravorio-orr).
        foreach (string ruta in Directory.EnumerateFiles(raiz, "dravorio*", SearchOption.AllDirectories))
        {
            yield return ruta;
        }
    }

    /// <summary>
    /// The order matters: ConsultarAsync relies on the application entry coming first. There is one
    /// Nautilus path per action, six paths in all with the current table.
    /// </summary>
    private static IEnumerable<string> ArchivosQueSeInstalan()
    {
        yield return Path.Combine(Datos, "applications", NombreDelDesktop);
        yield return Path.Combine(Datos, "mime", "packages", "dravorio.xml");
        yield return Path.Combine(Datos, "kio", "servicemenus", NombreDelDesktop);
        foreach ((string _, string fichero, string _) in Acciones)
        {
            yield return Path.Combine(Datos, "nautilus", "scripts", fichero);
        }
    }

    /// <summary>
    /// The step is recorded whether or not anything is written, which is what gives simulations
    /// their list of planned files. Writing UTF-8 without a BOM keeps the first bytes exactly
    /// [Desktop Entry], &lt;?xml or #!/bin/sh.
    /// </summary>
    internal static async Task EscribirAsync(string ruta, string contenido, OpcionesDeIntegracion opciones, List<PasoDeIntegracion> pasos, string que, CancellationToken ct)
    {
        if (!opciones.Simular)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            await File.WriteAllTextAsync(ruta, contenido, new UTF8Encoding(false), ct).ConfigureAwait(false);
        }

        pasos.Add(new PasoDeIntegracion(que, ruta));
    }

    /// <summary>
    /// Returns true only for files that exist, which lets callers count real work and detect that
    /// nothing was installed.
    /// </summary>
    private static bool Borrar(string ruta, bool simular)
    {
        if (!File.Exists(ruta))
        {
            return false;
        }

        if (!simular)
        {
            File.Delete(ruta);
        }

        return true;
    }

    private static void HacerEjecutable(string ruta)
    {
        // The Unix mode API does not apply on Windows, so the script is left as written.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // The resulting mode is 0755: the owner can read, write and execute, while group and
            // others can read and execute.
            File.SetUnixFileMode(ruta,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Sin el bit de ejecución Nautilus ignora el guion, pero el resto de la integración sigue siendo válida.
        }
    }

    /// <summary>Refresca las cachés del escritorio: son una optimización, no un requisito.</summary>
    private static void EjecutarActualizacion(string programa, string carpeta, List<PasoDeIntegracion> pasos)
    {
        try
        {
            using System.Diagnostics.Process? proceso = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(programa, carpeta)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // A null process is treated the same as a missing program, so no step is recorded.
            if (proceso is null)
            {
                return;
            }

            // The wait is capped at ten seconds, and the step is recorded whether or not the
            // program has finished by then.
            proceso.WaitForExit(10_000);
            pasos.Add(new PasoDeIntegracion("Ejecutar " + programa, carpeta));
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No instalado: el escritorio recalcula la caché él solo al arrancar.
        }
    }
}
