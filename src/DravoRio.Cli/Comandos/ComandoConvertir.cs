/*
 * Builds the "cv" command, which rewrites a source archive as a new archive whose format follows
 * the destination's extension. The action gathers the new archive's level, method, solid, thread
 * and exclude settings, plus the source password, into one ArchiveOptions. It passes these,
 * together with the --borrar-original flag and a progress bar, to ArchiveConverter.ConvertirAsync.
 * The returned ConvertResult is then reported either as JSON or as text lines. Errors recorded in
 * the result give a warning exit code rather than an exception.
 */
using System.CommandLine;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core;
using DravoRio.Core.Conversion;

namespace DravoRio.Cli.Comandos;

/// <summary>"cv": convertir un archivo de un formato a otro.</summary>
internal static class ComandoConvertir
{
    public static Command Crear()
    {
        var origen = new Argument<string>("origen") { Description = "Archivo que se quiere convertir." };
        var destino = new Argument<string>("destino")
        {
            Description = "Archivo nuevo. Su extension decide el formato (.zip, .tar.gz, .tar.zst...)."
        };
        var borrarOriginal = new Option<bool>("--borrar-original")
        {
            Description = "Borra el archivo de origen, pero solo si la conversion termina sin errores."
        };
        // The source password travels in the same ArchiveOptions as the settings for the new
        // archive.
        var contrasena = new Option<string?>("-p", "--contrasena")
        {
            Description = "Contrasena del archivo de origen, si esta cifrado."
        };
        var comunes = new OpcionesComunes();

        var comando = new Command("cv", "Convierte un archivo comprimido a otro formato.")
        {
            Aliases = { "convertir" }
        };
        comando.Arguments.Add(origen);
        comando.Arguments.Add(destino);
        OpcionesComunes.Agregar(comando, borrarOriginal, contrasena, comunes.Nivel, comunes.Metodo, comunes.Solido,
                                comunes.Hilos, comunes.Excluir, comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            string origenRuta = resultado.GetValue(origen)!;
            string destinoRuta = resultado.GetValue(destino)!;
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            // Opciones del archivo NUEVO: nivel, método, sólido, hilos.
            var opciones = new Core.Options.ArchiveOptions
            {
                Nivel       = OpcionesComunes.AlNivel(resultado.GetValue(comunes.Nivel)),
                Metodo      = OpcionesComunes.AlMetodo(resultado.GetValue(comunes.Metodo)),
                Solido      = resultado.GetValue(comunes.Solido),
                Hilos       = resultado.GetValue(comunes.Hilos),
                Contrasena  = resultado.GetValue(contrasena),
                Excluir     = resultado.GetValue(comunes.Excluir) ?? Array.Empty<string>()
            };

            salida.Info($"Convirtiendo {Path.GetFileName(origenRuta)} en {Path.GetFileName(destinoRuta)}...");

            // The converter gets a fresh ArchiveManager; its second constructor argument is passed
            // as null.
            var converter = new ArchiveConverter(new ArchiveManager(), null);
            // The bar receives true whenever output is silent or JSON, the same condition every
            // command in these files uses.
            var barra = new BarraDeProgreso(salida.Silencioso || salida.Json);
            try
            {
                ConvertResult res = await converter.ConvertirAsync(
                    origenRuta, destinoRuta, opciones,
                    resultado.GetValue(borrarOriginal),
                    barra, ct).ConfigureAwait(false);
                // The bar is cleared only on success and before any summary is printed; on an
                // exception, only the finally block runs.
                barra.Limpiar();

                // In JSON, ahorro is rounded to two decimals and each incidence is flattened into
                // gravedad, entrada and mensaje strings.
                if (salida.Json)
                {
                    Salida.EscribirJson(new
                    {
                        origen         = res.Origen,
                        destino        = res.Destino,
                        formatoOrigen  = res.FormatoOrigen.ToString(),
                        formatoDestino = res.FormatoDestino.ToString(),
                        entradas       = res.Entradas,
                        tamanoOrigen   = res.TamanoOrigen,
                        tamanoDestino  = res.TamanoDestino,
                        ahorro         = Math.Round(res.Ahorro, 2),
                        originalBorrado = res.OriginalBorrado,
                        incidencias    = res.Incidencias.Select(i => new
                        {
                            gravedad = i.Gravedad.ToString(), entrada = i.Entrada, mensaje = i.Mensaje
                        })
                    });
                }
                else
                {
                    salida.MostrarIncidencias(res.Incidencias);
                    salida.Linea($"{res.Entradas} entradas convertidas de {res.FormatoOrigen} " +
                                 $"a {res.FormatoDestino}.");
                    // Ahorro's sign chooses the wording. For example, 12.34 prints "(12.3 %
                    // menos)". A negative value such as -5.06 is negated and prints "(5.1 % mas)",
                    // so the new archive is larger.
                    salida.Linea(Formato.Tamano(res.TamanoOrigen) + " -> " + Formato.Tamano(res.TamanoDestino) + " " +
                                 (res.Ahorro >= 0
                                     ? $"({res.Ahorro:F1} % menos)"
                                     : $"({-res.Ahorro:F1} % mas)"));
                    // OriginalBorrado comes from the converter's result, so this line appears only
                    // when the source was actually deleted, not merely when --borrar-original was
                    // requested.
                    if (res.OriginalBorrado)
                        salida.Linea("Se borro el original: " + Path.GetFileName(res.Origen));
                }

                // Errors recorded in the result still produce the summary above, then return
                // ExitCodes.Advertencia instead of throwing.
                return res.HuboErrores ? ExitCodes.Advertencia : Resultados.Exito;
            }
            finally
            {
                // Disposal runs on every path, including when ConvertirAsync throws or the token
                // is cancelled.
                barra.Dispose();
            }
        }));
        return comando;
    }
}
