/*
 * Builds four editing commands, u, m, d and rn, that change an existing archive. Each action opens
 * a provider through ArchiveManager: u and m open it for writing, while d and rn open it for
 * reading. The action then checks the needed capability with ExigirCapacidad where it applies,
 * since m has no such check. It makes a single provider call under a progress bar and gives the
 * resulting AddResult to Informar. Informar prints JSON or text and turns HuboErrores into the
 * exit code. OpcionesDeEscritura is shared by u and m, which extend it with a with expression.
 */
using System.CommandLine;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Options;
using DravoRio.Core.Util;

namespace DravoRio.Cli.Comandos;

/// <summary>
/// Comandos que modifican un archivo existente: "u" actualiza, "m" mueve al archivo, "d" elimina
/// y "rn" renombra.
/// </summary>
internal static class ComandoEditar
{
    // ----- u -----

    public static Command CrearActualizar()
    {
        var archivo = new Argument<string>("archivo") { Description = "Archivo que se va a actualizar." };
        // OneOrMore makes the parser demand at least one source path; the null coalescing further
        // down is only a fallback.
        var rutas = new Argument<string[]>("rutas")
        {
            Description = "Archivos o carpetas de origen. Acepta @lista.txt.",
            Arity = ArgumentArity.OneOrMore
        };
        var refrescar = new Option<bool>("--refrescar")
        {
            Description = "Reemplaza solo lo que ya esta dentro; no agrega nada nuevo."
        };
        var sincronizar = new Option<bool>("--sincronizar")
        {
            Description = "Actualiza y ademas elimina del archivo lo que ya no existe en el disco."
        };
        var comunes = new OpcionesComunes();

        var comando = new Command("u", "Agrega lo nuevo y reemplaza lo que haya cambiado.")
        {
            Aliases = { "update" }
        };
        comando.Arguments.Add(archivo);
        comando.Arguments.Add(rutas);
        OpcionesComunes.Agregar(comando, refrescar, sincronizar, comunes.Nivel, comunes.Metodo, comunes.Solido,
                                comunes.Hilos, comunes.Excluir, comunes.SinRecursion, comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            string ruta = resultado.GetValue(archivo)!;
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            // --sincronizar wins when both flags are given. Both flags give Sincronizar, only
            // --refrescar gives Refrescar, and neither gives Actualizar.
            UpdateMode modo = resultado.GetValue(sincronizar) ? UpdateMode.Sincronizar
                            : resultado.GetValue(refrescar)   ? UpdateMode.Refrescar
                            : UpdateMode.Actualizar;

            var manager = new ArchiveManager();
            IArchiveProvider proveedor = manager.AbrirParaEscribir(ruta);
            // The capability check runs before options are built or anything is printed, so an
            // unsupported format fails before the archive is touched.
            ExigirCapacidad(proveedor, proveedor.Capacidades.PuedeActualizar, "actualizar");

            // The with expression copies the shared write options and changes only
            // ModoDeActualizacion.
            var opciones = OpcionesDeEscritura(resultado, comunes) with { ModoDeActualizacion = modo };
            salida.Info($"Actualizando {Path.GetFileName(ruta)} ({proveedor.Capacidades.Nombre})...");

            var barra = new BarraDeProgreso(salida.Silencioso || salida.Json);
            try
            {
                var resultadoAcciones = await proveedor.ActualizarAsync(
                    ruta, resultado.GetValue(rutas) ?? Array.Empty<string>(), opciones, barra, ct)
                    .ConfigureAwait(false);
                barra.Limpiar();
                // "actualizadas" labels the EntradasActualizadas count in the text summary.
                return Informar(salida, ruta, proveedor, resultadoAcciones, "actualizadas");
            }
            finally
            {
                barra.Dispose();
            }
        }));
        return comando;
    }

    // ----- m -----

    public static Command CrearMover()
    {
        var archivo = new Argument<string>("archivo") { Description = "Archivo que se va a crear o ampliar." };
        var rutas = new Argument<string[]>("rutas")
        {
            Description = "Archivos o carpetas que se mueven al archivo. Acepta @lista.txt.",
            Arity = ArgumentArity.OneOrMore
        };
        var comunes = new OpcionesComunes();

        var comando = new Command("m", "Mueve al archivo: comprime y despues borra los originales, solo si todo fue bien.")
        {
            Aliases = { "move" }
        };
        comando.Arguments.Add(archivo);
        comando.Arguments.Add(rutas);
        OpcionesComunes.Agregar(comando, comunes.Nivel, comunes.Metodo, comunes.Solido, comunes.Hilos,
                                comunes.Excluir, comunes.SinRecursion, comunes.SinRutas, comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            string ruta = resultado.GetValue(archivo)!;
            IReadOnlyList<string> fuentes = resultado.GetValue(rutas) ?? Array.Empty<string>();
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            var manager = new ArchiveManager();
            // Unlike u, d and rn, this command does not check a capability before adding.
            IArchiveProvider proveedor = manager.AbrirParaEscribir(ruta);

            // Only m sets ModoDeRutas: the SinRutas common option stores entries without paths,
            // and otherwise relative paths are kept.
            var opciones = OpcionesDeEscritura(resultado, comunes) with
            {
                ModoDeRutas = resultado.GetValue(comunes.SinRutas) ? PathMode.SinRutas : PathMode.Relativas
            };
            salida.Info($"Moviendo a {Path.GetFileName(ruta)} ({proveedor.Capacidades.Nombre})...");

            // La lista de origen se calcula ANTES de comprimir y se conserva para borrarla despues.
            IReadOnlyList<SourceItem> movidos = FileCollector.Recolectar(fuentes, opciones, ct);

            var barra = new BarraDeProgreso(salida.Silencioso || salida.Json);
            try
            {
                // AgregarAsync receives the raw source paths rather than movidos; both are derived
                // from the same fuentes and opciones.
                var resultadoAcciones = await proveedor.AgregarAsync(ruta, fuentes, opciones, barra, ct)
                                                       .ConfigureAwait(false);
                barra.Limpiar();

                // borrados stays 0 whenever compression reported errors, because deletion is
                // skipped.
                int borrados = 0;
                var incidencias = resultadoAcciones.Incidencias.ToList();
                // Any compression error blocks deleting every original, and an Error incidence
                // with an empty entry name records why.
                if (resultadoAcciones.HuboErrores)
                {
                    incidencias.Add(new ArchiveIssue(IssueSeverity.Error, string.Empty,
                        "Hubo errores al comprimir, asi que no se ha borrado ningun original."));
                }
                else
                {
                    (borrados, var borradoErrores) = BorradoDeOrigenes.Borrar(movidos);
                    // Failures to delete individual originals are added as incidences instead of
                    // aborting the command.
                    incidencias.AddRange(borradoErrores);
                }

                // The with copy swaps in the extended incidence list, so Informar reports the
                // deletion problems along with the compression ones.
                var conMovimiento = resultadoAcciones with { Incidencias = incidencias };
                int codigo = Informar(salida, ruta, proveedor, conMovimiento, "reemplazadas");
                // The deleted count appears only in text mode; the JSON written by Informar has no
                // field for it.
                if (!salida.Json)
                    salida.Linea($"Borrados {borrados} elemento(s) de origen.");
                return codigo;
            }
            finally
            {
                barra.Dispose();
            }
        }));
        return comando;
    }

    // ----- d -----

    public static Command CrearEliminar()
    {
        var archivo = new Argument<string>("archivo") { Description = "Archivo que se va a modificar." };
        var mascaras = new Argument<string[]>("mascaras")
        {
            Description = "Entradas o mascaras que se eliminan (por ejemplo, carpeta o *.tmp).",
            Arity = ArgumentArity.OneOrMore
        };
        var comunes = new OpcionesComunes();

        var comando = new Command("d", "Elimina entradas de un archivo comprimido.") { Aliases = { "delete" } };
        comando.Arguments.Add(archivo);
        comando.Arguments.Add(mascaras);
        // d exposes only the level option, plus JSON and silent output.
        OpcionesComunes.Agregar(comando, comunes.Nivel, comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            string ruta = resultado.GetValue(archivo)!;
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            var manager = new ArchiveManager();
            var (proveedor, _) = manager.AbrirParaLeer(ruta);
            ExigirCapacidad(proveedor, proveedor.Capacidades.PuedeEliminar, "eliminar entradas de");

            // Only the level is set from the command line; every other option keeps its default.
            var opciones = new ArchiveOptions { Nivel = OpcionesComunes.AlNivel(resultado.GetValue(comunes.Nivel)) };
            salida.Info($"Eliminando entradas de {Path.GetFileName(ruta)}...");

            var barra = new BarraDeProgreso(salida.Silencioso || salida.Json);
            try
            {
                var res = await proveedor.EliminarAsync(
                    ruta, resultado.GetValue(mascaras) ?? Array.Empty<string>(), opciones, barra, ct)
                    .ConfigureAwait(false);
                barra.Limpiar();

                // When no entry matched, this extra line is printed, and Informar still runs and
                // reports the result.
                if (res.EntradasActualizadas == 0 && !salida.Json)
                    salida.Linea("No habia ninguna entrada que coincidiera: el archivo no ha cambiado.");

                return Informar(salida, ruta, proveedor, res, "eliminadas");
            }
            finally
            {
                barra.Dispose();
            }
        }));
        return comando;
    }

    // ----- rn -----

    public static Command CrearRenombrar()
    {
        var archivo = new Argument<string>("archivo") { Description = "Archivo que se va a modificar." };
        var viejo = new Argument<string>("viejo") { Description = "Ruta interna actual de la entrada." };
        var nuevo = new Argument<string>("nuevo") { Description = "Ruta interna nueva." };
        var comunes = new OpcionesComunes();

        var comando = new Command("rn", "Cambia el nombre de una entrada dentro del archivo.")
        {
            Aliases = { "rename" }
        };
        comando.Arguments.Add(archivo);
        comando.Arguments.Add(viejo);
        comando.Arguments.Add(nuevo);
        OpcionesComunes.Agregar(comando, comunes.Nivel, comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            string ruta = resultado.GetValue(archivo)!;
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            var manager = new ArchiveManager();
            var (proveedor, _) = manager.AbrirParaLeer(ruta);
            // The check uses PuedeRenombrar and runs before both internal paths are read from the
            // arguments.
            ExigirCapacidad(proveedor, proveedor.Capacidades.PuedeRenombrar, "renombrar entradas de");

            var opciones = new ArchiveOptions { Nivel = OpcionesComunes.AlNivel(resultado.GetValue(comunes.Nivel)) };
            string origen = resultado.GetValue(viejo)!;
            string destino = resultado.GetValue(nuevo)!;
            salida.Info($"Renombrando '{origen}' a '{destino}' en {Path.GetFileName(ruta)}...");

            var barra = new BarraDeProgreso(salida.Silencioso || salida.Json);
            try
            {
                // The old and new paths are passed as typed, as internal paths within the archive.
                var res = await proveedor.RenombrarAsync(ruta, origen, destino, opciones, barra, ct).ConfigureAwait(false);
                barra.Limpiar();
                return Informar(salida, ruta, proveedor, res, "renombradas");
            }
            finally
            {
                barra.Dispose();
            }
        }));
        return comando;
    }

    // ----- utilidades compartidas -----

    private static ArchiveOptions OpcionesDeEscritura(System.CommandLine.ParseResult resultado, OpcionesComunes comunes) => new()
    {
        Nivel      = OpcionesComunes.AlNivel(resultado.GetValue(comunes.Nivel)),
        Metodo     = OpcionesComunes.AlMetodo(resultado.GetValue(comunes.Metodo)),
        Solido     = resultado.GetValue(comunes.Solido),
        Hilos      = resultado.GetValue(comunes.Hilos),
        Recursivo  = !resultado.GetValue(comunes.SinRecursion),
        Excluir    = resultado.GetValue(comunes.Excluir) ?? Array.Empty<string>()
    };

    /// <summary>
    /// The caller evaluates the capability flag; this method only turns false into an
    /// UnsupportedFormatException that carries the format name.
    /// </summary>
    private static void ExigirCapacidad(IArchiveProvider proveedor, bool puede, string operacion)
    {
        if (!puede)
            throw new Core.Exceptions.UnsupportedFormatException(
                $"El formato {proveedor.Capacidades.Nombre} no permite {operacion} archivos en DravoRio.")
            { Formato = proveedor.Capacidades.Nombre };
    }

    /// <summary>
    /// Informar reports BytesEscritos as the archive's size, under bytesArchivo in JSON and as "El
    /// archivo ocupa" in text. etiqueta renames only the updated count in text. For example, with
    /// etiqueta "eliminadas" and EntradasActualizadas 3, the text reads "…, eliminadas 3, …", while
    /// the JSON key stays "actualizadas".
    /// </summary>
    private static int Informar(Salida salida, string ruta, IArchiveProvider proveedor, AddResult cambios, string etiqueta)
    {
        long tamano = cambios.BytesEscritos;
        if (salida.Json)
        {
            Salida.EscribirJson(new
            {
                archivo     = Path.GetFullPath(ruta),
                formato     = proveedor.Capacidades.Nombre,
                agregadas   = cambios.EntradasAgregadas,
                actualizadas = cambios.EntradasActualizadas,
                omitidas    = cambios.EntradasOmitidas,
                bytesLeidos = cambios.BytesLeidos,
                bytesArchivo = tamano,
                incidencias = cambios.Incidencias.Select(i => new
                {
                    gravedad = i.Gravedad.ToString(), entrada = i.Entrada, mensaje = i.Mensaje
                })
            });
        }
        else
        {
            // Incidences are printed before the summary line.
            salida.MostrarIncidencias(cambios.Incidencias);
            salida.Linea($"Agregadas {cambios.EntradasAgregadas}, {etiqueta} {cambios.EntradasActualizadas}, " +
                         $"omitidas {cambios.EntradasOmitidas}. El archivo ocupa {Formato.Tamano(tamano)}.");
        }
        // Errors give ExitCodes.Advertencia, and anything else gives Resultados.Exito; failures to
        // open or check capability are exceptions and never reach this point.
        return cambios.HuboErrores ? ExitCodes.Advertencia : Resultados.Exito;
    }
}
