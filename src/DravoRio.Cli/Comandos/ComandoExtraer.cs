/*
 * Builds the x and e extraction subcommands from one shared factory and runs them. The action
 * opens the archive through ArchiveManager and works out the destination folder and overwrite
 * policy. It packs these into an ExtractOptions and hands everything to the provider's
 * ExtraerAsync along with a progress bar. It then reports the counts as text or JSON and maps them
 * to an exit code. The two commands differ only in the conservarRutas flag, which ends up in
 * ExtractOptions.ConservarRutas. When the policy is to ask, PreguntarAsync is passed in as the
 * callback for each target that already exists.
 */
using System.CommandLine;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Options;

namespace DravoRio.Cli.Comandos;

/// <summary>
/// Las dos invocaciones de descompresion.
///
/// <c>x</c> conserva las rutas; <c>e</c> manda todo a una sola carpeta (equivalente
/// a <c>7z e</c>, util cuando el contenedor ya trae su propia estructura y duplicar
/// una carpeta mas seria molesto).
/// </summary>
internal static class ComandoExtraer
{
    public static Command CrearConRutas() =>
        Crear("x", "extract", "Extrae el contenido conservando la estructura de carpetas.", conservarRutas: true);

    public static Command CrearSinRutas() =>
        Crear("e", "extract-flat", "Extrae el contenido sin carpetas (todo en el destino).", conservarRutas: false);

    /// <summary>
    /// Each call creates fresh argument and option objects, so x and e never share instances; the
    /// action closes over these locals to read their values from the parse result.
    /// </summary>
    private static Command Crear(string nombre, string alias, string descripcion, bool conservarRutas)
    {
        var archivo = new Argument<string>("archivo")
        {
            Description = "Archivo comprimido que se quiere extraer.",
        };

        var destino = new Argument<string?>("destino")
        {
            Description = "Carpeta de destino. Si se omite, se usa la carpeta actual.",
            Arity = ArgumentArity.ZeroOrOne,
        };

        var mascaras = new Option<string[]>("--solo")
        {
            Description = "Mascaras de las entradas que se quieren extraer (por ejemplo, --solo *.txt).",
            Arity = ArgumentArity.ZeroOrMore,
            AllowMultipleArgumentsPerToken = false,
        };

        var enCarpetaPropia = new Option<bool>("--en-carpeta")
        {
            Description = "Extrae dentro de una carpeta con el nombre del archivo.",
        };

        var comunes = new OpcionesComunes();

        var comando = new Command(nombre, descripcion);
        comando.Aliases.Add(alias);
        comando.Arguments.Add(archivo);
        comando.Arguments.Add(destino);

        OpcionesComunes.Agregar(
            comando,
            mascaras,
            enCarpetaPropia,
            comunes.Excluir,
            comunes.Contrasena,
            comunes.RatioMaximo,
            comunes.BytesMaximos,
            comunes.Sobrescritura,
            comunes.SiATodo,
            comunes.Json,
            comunes.Silencioso);

        // The lambda's return value is the exit code, decided from the extraction counts only
        // after all output has been written.
        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            var ruta = resultado.GetValue(archivo)!;
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));
            var gestor = new ArchiveManager();

            // The archive is opened before anything else is computed, so the detection description
            // is ready for the progress message and this same provider performs the extraction.
            var (proveedor, deteccion) = gestor.AbrirParaLeer(ruta);

            // With no destino argument, the target is the working directory at run time.
            var carpeta = resultado.GetValue(destino) ?? Directory.GetCurrentDirectory();
            if (resultado.GetValue(enCarpetaPropia))
            {
                // Path.GetFileNameWithoutExtension strips only the last extension: with destino
                // "out" and archivo "fotos.tar.gz" the folder becomes out/fotos.tar.
                carpeta = Path.Combine(carpeta, Path.GetFileNameWithoutExtension(ruta));
            }

            // The overwrite option and the yes-to-all flag are merged into a single
            // OverwritePolicy by OpcionesComunes.ALaPolitica.
            var sobrescritura = OpcionesComunes.ALaPolitica(
                resultado.GetValue(comunes.Sobrescritura),
                resultado.GetValue(comunes.SiATodo));

            // Missing include or exclude masks become empty arrays, so ExtractOptions never gets
            // null lists. The console prompt is attached only for the Preguntar policy, and every
            // other policy leaves Preguntar null.
            var opciones = new ExtractOptions
            {
                ConservarRutas = conservarRutas,
                PoliticaDeSobrescritura = sobrescritura,
                Incluir = resultado.GetValue(mascaras) ?? Array.Empty<string>(),
                Excluir = resultado.GetValue(comunes.Excluir) ?? Array.Empty<string>(),
                Preguntar = sobrescritura == OverwritePolicy.Preguntar ? PreguntarAsync : null,
                Contrasena = LectorDeContrasena.Resolver(resultado.GetValue(comunes.Contrasena)),
                RatioMaximo = resultado.GetValue(comunes.RatioMaximo),
                BytesMaximos = OpcionesComunes.ATamano(resultado.GetValue(comunes.BytesMaximos)),
            };

            salida.Info($"Extrayendo {Path.GetFileName(ruta)} ({deteccion.Descripcion}) en {carpeta}...");

            // The constructor flag is true in silent or JSON mode, and the using declaration
            // disposes the bar when the action ends, including when an exception is thrown.
            using var barra = new BarraDeProgreso(salida.Silencioso || salida.Json);

            var resultadoExtraccion = await proveedor.ExtraerAsync(ruta, carpeta, opciones, barra, ct)
                .ConfigureAwait(false);

            barra.Limpiar();

            if (salida.Json)
            {
                Salida.EscribirJson(new
                {
                    origen = Path.GetFullPath(ruta),
                    destino = Path.GetFullPath(carpeta),
                    archivos = resultadoExtraccion.ArchivosExtraidos,
                    directorios = resultadoExtraccion.DirectoriosCreados,
                    omitidos = resultadoExtraccion.EntradasOmitidas,
                    bytes = resultadoExtraccion.BytesEscritos,
                    cancelado = resultadoExtraccion.Cancelado,
                    incidencias = resultadoExtraccion.Incidencias.Select(i => new
                    {
                        gravedad = i.Gravedad.ToString(),
                        entrada = i.Entrada,
                        mensaje = i.Mensaje,
                    }),
                });
            }
            else
            {
                salida.MostrarIncidencias(resultadoExtraccion.Incidencias);
                salida.Linea($"Extraidos {resultadoExtraccion.ArchivosExtraidos} archivo(s) y " +
                             $"{resultadoExtraccion.DirectoriosCreados} carpeta(s), " +
                             $"{resultadoExtraccion.EntradasOmitidas} omitidos. " +
                             $"Total {Formato.Tamano(resultadoExtraccion.BytesEscritos)}.");
            }

            // Exit codes are checked in priority order: cancellation beats errors, and errors beat
            // skipped entries. For example, 10 files extracted with 2 skipped and no errors
            // returns ExitCodes.Advertencia, while the same run with any error returns
            // ExitCodes.ErrorCrc.
            if (resultadoExtraccion.Cancelado)
            {
                return ExitCodes.Cancelado;
            }
            if (resultadoExtraccion.HuboErrores)
            {
                return ExitCodes.ErrorCrc;
            }
            return resultadoExtraccion.EntradasOmitidas > 0
                ? ExitCodes.Advertencia
                : Resultados.Exito;
        }));

        return comando;
    }

    /// <summary>
    /// Pregunta por consola cuando la política es <see cref="OverwritePolicy.Preguntar"/>.
    /// Con la entrada o la salida redirigidas no se puede preguntar nada, asi que
    /// se omite en vez de bloquearse esperando una respuesta que nunca llega.
    /// </summary>
    private static ValueTask<OverwriteDecision> PreguntarAsync(
        string destino, ArchiveEntry entrada, CancellationToken ct)
    {
        if (Console.IsInputRedirected || Console.IsOutputRedirected)
        {
            return ValueTask.FromResult(OverwriteDecision.Omitir);
        }

        // The prompt repeats until a recognised letter arrives; once the token is cancelled the
        // loop ends and Cancelar is returned.
        while (!ct.IsCancellationRequested)
        {
            Console.Out.WriteLine();
            Console.Out.WriteLine($"Ya existe: {destino}");
            Console.Out.Write("[s] sobrescribir  [n] omitir  [r] renombrar  [t] sobrescribir todo  [o] omitir todo  [c] cancelar: ");

            // Input is trimmed and lower-cased, so " S " counts as "s"; a null read means end of
            // input and is treated as Omitir.
            var respuesta = Console.In.ReadLine()?.Trim().ToLowerInvariant();
            if (respuesta is null)
            {
                return ValueTask.FromResult(OverwriteDecision.Omitir);
            }

            // "y" is accepted alongside "s" for overwrite. The catch-all arm is reached only for
            // unrecognised text, and the check below sends that back to the prompt instead of
            // returning it.
            var decision = respuesta switch
            {
                "s" or "y" => OverwriteDecision.Sobrescribir,
                "n" => OverwriteDecision.Omitir,
                "r" => OverwriteDecision.Renombrar,
                "t" => OverwriteDecision.SobrescribirTodo,
                "o" => OverwriteDecision.OmitirTodo,
                "c" => OverwriteDecision.Cancelar,
                _ => OverwriteDecision.Omitir,
            };

            if (respuesta is "s" or "y" or "n" or "r" or "t" or "o" or "c")
            {
                return ValueTask.FromResult(decision);
            }

            Console.Out.WriteLine("Respuesta no reconocida.");
        }

        return ValueTask.FromResult(OverwriteDecision.Cancelar);
    }
}
