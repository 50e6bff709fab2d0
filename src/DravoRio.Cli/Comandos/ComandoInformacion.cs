/*
 * Implements the i command. It opens the archive through ArchiveManager, asks the chosen provider
 * for its summary with ObtenerInformacionAsync, and prints that summary as one JSON object or as
 * an aligned text report. Only the JSON form includes how the format was detected.
 */
using System.CommandLine;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core;
using DravoRio.Core.Options;

namespace DravoRio.Cli.Comandos;

/// <summary>
/// <c>i</c>: informacion general de un archivo comprimido.
/// </summary>
internal static class ComandoInformacion
{
    public static Command Crear()
    {
        var archivo = new Argument<string>("archivo")
        {
            Description = "Archivo comprimido del que se quiere la informacion.",
        };

        var comunes = new OpcionesComunes();

        var comando = new Command("i", "Muestra la informacion general de un archivo comprimido.");
        comando.Aliases.Add("info");
        comando.Arguments.Add(archivo);

        OpcionesComunes.Agregar(
            comando,
            comunes.Contrasena,
            comunes.Json,
            comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            var ruta = resultado.GetValue(archivo)!;
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            // Only the password is configured here, resolved from the option through
            // LectorDeContrasena before the archive is opened.
            var opciones = new ArchiveOptions
            {
                Contrasena = LectorDeContrasena.Resolver(resultado.GetValue(comunes.Contrasena)),
            };

            var gestor = new ArchiveManager();
            var (proveedor, deteccion) = gestor.AbrirParaLeer(ruta);

            var info = await proveedor.ObtenerInformacionAsync(ruta, opciones, ct).ConfigureAwait(false);

            if (salida.Json)
            {
                // In JSON the ratio is rounded to two decimals, so 0.4567 becomes 0.46; the text
                // report passes the unrounded value to Formato.Ratio instead.
                Salida.EscribirJson(new
                {
                    ruta = info.Ruta,
                    formato = info.FormatoTexto,
                    formatoDetectadoPor = deteccion.Descripcion,
                    tamano = info.TamanoFisico,
                    archivos = info.TotalArchivos,
                    directorios = info.TotalDirectorios,
                    tamanoOriginal = info.TamanoTotalDescomprimido,
                    tamanoComprimido = info.TamanoTotalComprimido,
                    ratio = Math.Round(info.Ratio, 2),
                    solido = info.Solido,
                    cifrado = info.TieneEntradasCifradas,
                    nombresCifrados = info.NombresCifrados,
                    multivolumen = info.EsMultivolumen,
                    volumenes = info.TotalVolumenes,
                    tieneRegistroDeRecuperacion = info.TieneRegistroDeRecuperacion,
                    metodos = info.Metodos,
                    comentario = info.Comentario,
                });
                // JSON mode returns here, so the text report below never mixes into
                // machine-readable output.
                return Resultados.Exito;
            }

            // The report is written straight to Console.Out with fixed-width labels, so the colons
            // line up in one column.
            var consola = Console.Out;
            consola.WriteLine($"Archivo              : {info.Ruta}");
            consola.WriteLine($"Formato              : {info.FormatoTexto}");
            // Physical size appears twice: human-readable from Formato.Tamano and as an exact byte
            // count from Formato.Entero.
            consola.WriteLine($"Tamano en disco      : {Formato.Tamano(info.TamanoFisico)} " +
                              $"({Formato.Entero(info.TamanoFisico)} bytes)");
            consola.WriteLine($"Archivos             : {Formato.Entero(info.TotalArchivos)}");
            consola.WriteLine($"Carpetas             : {Formato.Entero(info.TotalDirectorios)}");
            consola.WriteLine($"Contenido original   : {Formato.Tamano(info.TamanoTotalDescomprimido)}");
            consola.WriteLine($"Contenido comprimido : {Formato.Tamano(info.TamanoTotalComprimido)}");
            consola.WriteLine($"Ahorro               : {Formato.Ratio(info.Ratio)}");
            // An empty method list prints "-" instead of a blank.
            consola.WriteLine($"Metodos              : {(info.Metodos.Count == 0 ? "-" : string.Join(", ", info.Metodos))}");
            consola.WriteLine($"Solido               : {(info.Solido ? "si" : "no")}");
            consola.WriteLine($"Entradas cifradas    : {(info.TieneEntradasCifradas ? "si" : "no")}");
            consola.WriteLine($"Nombres cifrados     : {(info.NombresCifrados ? "si" : "no")}");
            // The volume count is shown only when the archive is multi-volume.
            consola.WriteLine($"Multivolumen         : {(info.EsMultivolumen ? $"si ({info.TotalVolumenes} volumenes)" : "no")}");
            consola.WriteLine($"Registro recuperacion: {(info.TieneRegistroDeRecuperacion ? "si" : "no")}");

            // The comment block, with its blank separator line, appears only when the comment is
            // neither null nor empty.
            if (!string.IsNullOrEmpty(info.Comentario))
            {
                consola.WriteLine();
                consola.WriteLine("Comentario:");
                consola.WriteLine(info.Comentario);
            }

            return Resultados.Exito;
        }));

        return comando;
    }
}
