/*
 * Builds the "shell" command and its install, uninstall and status subcommands, which drive the
 * desktop integration that Integraciones.DelSistema returns for the current OS. Each subcommand
 * registers its own options plus a fresh pair of common JSON and quiet options. Its action,
 * wrapped by Ejecutor.EjecutarAsync, builds a Salida from those two, obtains the integration
 * through Obtener, awaits one call on it and reports. Install and uninstall share Informar, which
 * writes either one JSON object or text lines. Status prints its own report and returns 0 or 1.
 */
using System.CommandLine;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core.Exceptions;
using DravoRio.Shell;

namespace DravoRio.Cli.Comandos;

/// <summary>Integra DravoRio con el sistema: menu contextual y tipos de archivo.</summary>
internal static class ComandoShell
{
    /// <summary>
    /// The subcommands are built once, when the tree is created, and each builder keeps its options
    /// as locals that only its own action reads.
    /// </summary>
    public static Command Crear() => new("shell", "Integra DravoRio con el gestor de archivos del sistema.")
    {
        Subcommands = { CrearInstalar(), CrearDesinstalar(), CrearEstado() },
    };

    private static Command CrearInstalar()
    {
        Option<bool> sinAsociaciones = new("--sin-asociaciones")
        { Description = "No registra los tipos de archivo, solo el menu contextual." };
        Option<bool> sinMenu = new("--sin-menu")
        { Description = "No anade las acciones al menu contextual, solo las asociaciones." };
        Option<bool> simular = new("--simular", "-n") { Description = "Dice lo que haria sin escribir nada." };
        // The fallback to RutaPropia sits behind ??, so it runs only when --ejecutable is missing
        // and cannot fail when a path is given.
        Option<string?> ejecutable = new("--ejecutable")
        { Description = "Ruta del dravorio a registrar. Por omision, el que se esta ejecutando." };
        Option<string?> iconos = new("--iconos")
        { Description = "Carpeta de iconos generados. Por omision se busca sola." };

        OpcionesComunes comunes = new();

        Command comando = new("install", "Registra DravoRio en el gestor de archivos.")
        {
            Aliases = { "instalar" },
        };
        OpcionesComunes.Agregar(comando, sinAsociaciones, sinMenu, simular, ejecutable, iconos,
            comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            Salida salida = new(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));
            // Obtener runs before the options object is built, so on an OS without integration the
            // command fails before RutaPropia or the icon search is tried.
            IIntegracionDeEscritorio integracion = Obtener();

            // Both switches are inverted. With neither flag, both associations and menu are on.
            // With --sin-asociaciones and --sin-menu together, both are off, and the options still
            // reach InstalarAsync.
            OpcionesDeIntegracion opciones = new()
            {
                RutaDelEjecutable = resultado.GetValue(ejecutable) ?? RutaPropia(),
                CarpetaDeIconos = resultado.GetValue(iconos) ?? Integraciones.BuscarCarpetaDeIconos(),
                Asociaciones = !resultado.GetValue(sinAsociaciones),
                MenuContextual = !resultado.GetValue(sinMenu),
                Simular = resultado.GetValue(simular),
            };

            ResultadoDeIntegracion hecho = await integracion.InstalarAsync(opciones, ct).ConfigureAwait(false);
            // The verb "instalar" is the value Informar checks before printing the uninstall hint.
            return Informar(salida, hecho, "instalar");
        }));

        return comando;
    }

    private static Command CrearDesinstalar()
    {
        // This -n alias is separate from the one on install because each option belongs only to
        // its own subcommand.
        Option<bool> simular = new("--simular", "-n") { Description = "Dice lo que borraria sin borrar nada." };
        OpcionesComunes comunes = new();

        Command comando = new("uninstall", "Quita DravoRio del gestor de archivos.")
        {
            Aliases = { "desinstalar" },
        };
        OpcionesComunes.Agregar(comando, simular, comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            Salida salida = new(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            // Uninstall has no --ejecutable option, so RutaPropia is the only source of the path,
            // and an unknown process path makes the whole command fail.
            ResultadoDeIntegracion hecho = await Obtener().DesinstalarAsync(new OpcionesDeIntegracion
            {
                RutaDelEjecutable = RutaPropia(),
                Simular = resultado.GetValue(simular),
            }, ct).ConfigureAwait(false);

            // Passing "desinstalar" keeps the install-only hint out of this report.
            return Informar(salida, hecho, "desinstalar");
        }));

        return comando;
    }

    private static Command CrearEstado()
    {
        OpcionesComunes comunes = new();

        Command comando = new("status", "Dice que hay instalado ahora mismo.")
        {
            Aliases = { "estado" },
        };
        OpcionesComunes.Agregar(comando, comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            Salida salida = new(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));
            EstadoDeIntegracion estado = await Obtener().ConsultarAsync(ct).ConfigureAwait(false);

            // Unlike Informar, the JSON branch does not return early, so status still ends with
            // the 0 or 1 code below.
            if (salida.Json)
            {
                Salida.EscribirJson(new
                {
                    sistema = estado.Sistema,
                    instalado = estado.Instalado,
                    asociaciones = estado.Asociaciones,
                    detalles = estado.Detalles,
                });
            }
            else
            {
                salida.Linea($"{estado.Sistema}: {(estado.Instalado ? "instalado" : "no instalado")}");

                // Each detail goes on its own line, indented two spaces under the header.
                foreach (string detalle in estado.Detalles)
                {
                    salida.Linea($"  {detalle}");
                }

                // The types line is left out entirely when no association is registered.
                if (estado.Asociaciones.Count > 0)
                {
                    // Associations share one space-separated line, so two entries "a" and "b"
                    // print as "  Tipos: a b".
                    salida.Linea($"  Tipos: {string.Join(' ', estado.Asociaciones)}");
                }
            }

            // Exit code 1 means "not installed" rather than an error, so scripts can test the
            // state from the code alone.
            return estado.Instalado ? 0 : 1;
        }));

        return comando;
    }

    /// <summary>
    /// Fails with a readable message when no desktop integration exists for the current OS.
    /// </summary>
    private static IIntegracionDeEscritorio Obtener() => Integraciones.DelSistema()
        ?? throw new DravoRioException(
            "DravoRio no sabe integrarse con el escritorio de este sistema. "
            + "Hay integracion para Windows, Linux (XDG) y macOS.");

    /// <summary>
    /// Environment.ProcessPath can be null on some hosts; failing here tells the user to pass the
    /// path explicitly.
    /// </summary>
    private static string RutaPropia() => Environment.ProcessPath
        ?? throw new DravoRioException(
            "No se ha podido averiguar la ruta de dravorio. Indicala con --ejecutable.");

    /// <summary>
    /// Always returns 0; failures are expected to surface as exceptions handled by Ejecutor, not
    /// through this code.
    /// </summary>
    private static int Informar(Salida salida, ResultadoDeIntegracion hecho, string verbo)
    {
        if (salida.Json)
        {
            // Steps are projected to que/donde pairs, so the JSON carries only those two fields
            // for each step.
            Salida.EscribirJson(new
            {
                sistema = hecho.Sistema,
                simulado = hecho.Simulado,
                pasos = hecho.Pasos.Select(p => new { que = p.Que, donde = p.Donde }),
                avisos = hecho.Avisos,
            });
            return Resultados.Exito;
        }

        // A simulation's header names the verb, while a real run counts steps; three steps give
        // "<sistema>: 3 cambio(s).".
        salida.Linea(hecho.Simulado
                         ? $"{hecho.Sistema}: esto es lo que haria {verbo} (no se ha escrito nada)."
                         : $"{hecho.Sistema}: {hecho.Pasos.Count} cambio(s).");

        // Each step takes two lines: what was done, then where, indented two spaces further.
        foreach (PasoDeIntegracion paso in hecho.Pasos)
        {
            salida.Linea($"  {paso.Que}");
            salida.Linea($"    {paso.Donde}");
        }

        foreach (string aviso in hecho.Avisos)
        {
            // Warnings go through Aviso rather than Linea, after all the steps.
            salida.Aviso(aviso);
        }

        // The uninstall hint appears only after a real install that changed something, not after a
        // simulation or uninstall.
        if (!hecho.Simulado && hecho.Pasos.Count > 0 && verbo == "instalar")
        {
            // The blank line separates the hint from the step list above it.
            salida.Linea(string.Empty);
            salida.Linea("Para quitarlo todo: dravorio shell uninstall. No hace falta ser "
                         + "administrador ni para una cosa ni para la otra.");
        }

        return Resultados.Exito;
    }
}
