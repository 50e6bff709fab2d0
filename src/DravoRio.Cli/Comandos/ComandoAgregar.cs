/*
 * Defines the "a" command (alias "add"), which creates a compressed archive or adds paths to an
 * existing one. Its action reads the arguments and shared options, opens a write provider for the
 * target path through ArchiveManager, and turns the options into an ArchiveOptions. It then hands
 * the sources to AgregarAsync along with a progress bar. The returned report becomes either one
 * JSON object or a text summary with its incidents, and its HuboErrores flag picks the exit code.
 */
using System.CommandLine;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core;
using DravoRio.Core.Options;

namespace DravoRio.Cli.Comandos;

internal static class ComandoAgregar
{
    public static Command Crear()
    {
        // This path is the only input AbrirParaEscribir gets, and the description says its
        // extension chooses the format.
        var archivo = new Argument<string>("archivo")
        {
            Description = "Archivo comprimido que se va a crear o ampliar (la extension decide el formato).",
        };

        var rutas = new Argument<string[]>("rutas")
        {
            Description = "Archivos o carpetas que se quieren agregar.",
            Arity = ArgumentArity.OneOrMore,
        };

        var comentario = new Option<string>("--comentario")
        {
            Description = "Comentario del archivo completo.",
        };

        var comunes = new OpcionesComunes();
        var comando = new Command("a", "Crea un archivo comprimido o agrega rutas a uno existente.");
        comando.Aliases.Add("add");
        comando.Arguments.Add(archivo);
        comando.Arguments.Add(rutas);
        // The shared options come from this OpcionesComunes instance, so the action reads values
        // through the same instance's option objects.
        comando.Agregar(
            comunes.Nivel,
            comunes.Metodo,
            comunes.Solido,
            comunes.Hilos,
            comunes.Contrasena,
            comunes.Volumen,
            comunes.Excluir,
            comunes.Recursivo,
            comunes.SinRecursion,
            comunes.SinRutas,
            comentario,
            comunes.Json,
            comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            var ruta = resultado.GetValue(archivo)!;
            // A missing value becomes an empty array, so AgregarAsync never receives null sources.
            var origenes = resultado.GetValue(rutas) ?? [];
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            var gestor = new ArchiveManager(null);
            var proveedor = gestor.AbrirParaEscribir(ruta);
            var opciones = new ArchiveOptions
            {
                Nivel = OpcionesComunes.AlNivel(resultado.GetValue(comunes.Nivel)),
                Metodo = OpcionesComunes.AlMetodo(resultado.GetValue(comunes.Metodo)),
                Solido = resultado.GetValue(comunes.Solido),
                Hilos = resultado.GetValue(comunes.Hilos),
                Recursivo = !resultado.GetValue(comunes.SinRecursion),
                Excluir = resultado.GetValue(comunes.Excluir) ?? [],
                ModoDeRutas = resultado.GetValue(comunes.SinRutas) ? DravoRio.Core.Abstractions.PathMode.SinRutas : DravoRio.Core.Abstractions.PathMode.Relativas,
                Comentario = resultado.GetValue(comentario),
                Contrasena = LectorDeContrasena.Resolver(resultado.GetValue(comunes.Contrasena), paraCrear: true),
                TamanoVolumen = OpcionesComunes.ATamanoDeVolumen(resultado.GetValue(comunes.Volumen)),
            };

            // The check runs before AgregarAsync, so the message tells whether the file was there
            // before this run.
            var existia = File.Exists(ruta);
            salida.Info(existia
                ? $"Agregando a {Path.GetFileName(ruta)} ({proveedor.Capacidades.Nombre})..."
                : $"Creando {Path.GetFileName(ruta)} ({proveedor.Capacidades.Nombre})...");

            // The bar receives true when the run is silent or JSON, and the using declaration
            // disposes of it when the action ends.
            using var barra = new BarraDeProgreso(salida.Silencioso || salida.Json);
            var informe = await proveedor.AgregarAsync(ruta, origenes, opciones, barra, ct).ConfigureAwait(false);
            // The bar is cleared before any summary or JSON is written.
            barra.Limpiar();
            var bytesSalida = informe.BytesEscritos;

            if (salida.Json)
            {
                Salida.EscribirJson(new
                {
                    ruta = Path.GetFullPath(ruta),
                    formato = proveedor.Capacidades.Nombre,
                    agregadas = informe.EntradasAgregadas,
                    actualizadas = informe.EntradasActualizadas,
                    omitidas = informe.EntradasOmitidas,
                    bytesOriginales = informe.BytesLeidos,
                    bytesComprimidos = bytesSalida,
                    incidencias = informe.Incidencias.Select(i => new { gravedad = i.Gravedad.ToString(), entrada = i.Entrada, mensaje = i.Mensaje }),
                });
            }
            else
            {
                salida.MostrarIncidencias(informe.Incidencias);
                // This is the saving as a percentage of the bytes read: 1000 read and 250 written
                // gives (1 - 0.25) * 100 = 75, and 1000 read with 1200 written gives -20. When
                // nothing was read the value is 0, which avoids dividing by zero.
                var ahorro = informe.BytesLeidos == 0 ? 0d : (1 - (double)bytesSalida / informe.BytesLeidos) * 100;
                // Replaced and skipped counts appear only when above zero, for example "Agregadas
                // 3 entrada(s), 1 omitida(s). ...".
                salida.Linea(
                    $"Agregadas {informe.EntradasAgregadas} entrada(s)"
                    + (informe.EntradasActualizadas > 0 ? $", {informe.EntradasActualizadas} reemplazada(s)" : "")
                    + (informe.EntradasOmitidas > 0 ? $", {informe.EntradasOmitidas} omitida(s)" : "")
                    + $". {Formato.Tamano(informe.BytesLeidos)} -> {Formato.Tamano(bytesSalida)} "
                    + $"({Formato.Ratio(ahorro)} de ahorro).");
            }

            // Errors in the report give the warning exit code, and the action still returns
            // normally.
            return informe.HuboErrores ? ExitCodes.Advertencia : Resultados.Exito;
        }));

        return comando;
    }
}
