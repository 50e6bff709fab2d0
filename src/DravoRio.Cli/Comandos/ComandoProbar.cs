/*
 * Implements the t/test command, which checks an archive's integrity without extracting it. It
 * opens the archive and builds the same include, exclude and password options as the listing
 * command. It then asks the provider to verify the entries while a progress bar receives updates.
 * The returned result drives both the output, JSON or text, and the exit code: an error code when
 * any entry failed, a warning when some were skipped, and success otherwise.
 */
using System.CommandLine;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core;
using DravoRio.Core.Options;

namespace DravoRio.Cli.Comandos;

/// <summary>Comando t/test: comprueba la integridad del archivo sin extraerlo.</summary>
internal static class ComandoProbar
{
    /// <summary>Construye el comando y su manejador.</summary>
    public static Command Crear()
    {
        var archivo = new Argument<string>("archivo") { Description = "Archivo comprimido que se quiere comprobar." };
        var mascaras = new Argument<string[]>("mascaras")
        {
            Description = "Mascaras opcionales para comprobar solo algunas entradas.",
            Arity = ArgumentArity.ZeroOrMore
        };
        var comunes = new OpcionesComunes();

        var comando = new Command("t", "Comprueba la integridad de un archivo sin extraerlo.");
        comando.Aliases.Add("test");
        comando.Arguments.Add(archivo);
        comando.Arguments.Add(mascaras);
        OpcionesComunes.Agregar(comando, comunes.Excluir, comunes.Contrasena, comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            var ruta = resultado.GetValue(archivo)!;
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            var (proveedor, deteccion) = new ArchiveManager().AbrirParaLeer(ruta);
            var opciones = new ArchiveOptions
            {
                Incluir = resultado.GetValue(mascaras) ?? Array.Empty<string>(),
                Excluir = resultado.GetValue(comunes.Excluir) ?? Array.Empty<string>(),
                Contrasena = LectorDeContrasena.Resolver(resultado.GetValue(comunes.Contrasena))
            };

            salida.Info($"Comprobando {Path.GetFileName(ruta)} ({deteccion.Descripcion})...");
            // The constructor gets true in silent or JSON mode. The bar is handed to ProbarAsync
            // as its progress sink, and using disposes it when the handler returns.
            using var barra = new BarraDeProgreso(salida.Silencioso || salida.Json);
            var resultadoFinal = await proveedor.ProbarAsync(ruta, opciones, barra, ct).ConfigureAwait(false);
            // Clearing the bar before writing results keeps the progress line out of the summary
            // and the JSON.
            barra.Limpiar();

            if (salida.Json)
            {
                // Each incident's severity is written as its enum name.
                Salida.EscribirJson(new
                {
                    archivo = Path.GetFullPath(ruta),
                    formato = deteccion.Descripcion,
                    entradasProbadas = resultadoFinal.EntradasProbadas,
                    entradasCorrectas = resultadoFinal.EntradasCorrectas,
                    entradasConError = resultadoFinal.EntradasConError,
                    entradasOmitidas = resultadoFinal.EntradasOmitidas,
                    bytesVerificados = resultadoFinal.BytesVerificados,
                    todoCorrecto = resultadoFinal.TodoCorrecto,
                    incidencias = resultadoFinal.Incidencias.Select(i => new
                    {
                        gravedad = i.Gravedad.ToString(),
                        entrada = i.Entrada,
                        detalle = i.Mensaje
                    })
                });
            }
            else
            {
                salida.MostrarIncidencias(resultadoFinal.Incidencias);
                salida.Linea($"Probadas {resultadoFinal.EntradasProbadas} entradas: "
                             + $"{resultadoFinal.EntradasCorrectas} correctas, "
                             + $"{resultadoFinal.EntradasConError} con error, "
                             + $"{resultadoFinal.EntradasOmitidas} omitidas "
                             + $"({Formato.Tamano(resultadoFinal.BytesVerificados)} verificados).");
                salida.Linea(resultadoFinal.TodoCorrecto
                    ? "Resultado: correcto."
                    : resultadoFinal.EntradasConError > 0
                        ? "Resultado: se encontraron errores."
                        : $"Resultado: incompleto, {resultadoFinal.EntradasOmitidas} entrada(s) sin comprobar.");
            }

            // Errors take priority over skips: 1 error and 3 skipped returns ErrorCrc, while 0
            // errors and 3 skipped returns Advertencia.
            if (resultadoFinal.EntradasConError > 0)
            {
                return ExitCodes.ErrorCrc;
            }

            return resultadoFinal.EntradasOmitidas > 0 ? ExitCodes.Advertencia : Resultados.Exito;
        }));

        return comando;
    }
}
