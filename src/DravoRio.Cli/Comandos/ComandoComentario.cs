/*
 * Builds the "c" command, which shows an archive's comment when it gets neither new text nor
 * --borrar, and otherwise writes or removes that comment. The action opens the archive through
 * ArchiveManager and keeps the one provider for both reading and writing. It takes the new text
 * from the positional argument, or from a text file when --desde-archivo is given, which takes
 * precedence. It then calls either ObtenerInformacionAsync or EstablecerComentarioAsync on that
 * provider. Results go out as JSON or as plain lines, following the common options.
 */
using System.CommandLine;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Options;

namespace DravoRio.Cli.Comandos;

/// <summary>"c": mostrar, cambiar o borrar el comentario de un archivo.</summary>
internal static class ComandoComentario
{
    public static Command Crear()
    {
        var archivo = new Argument<string>("archivo") { Description = "Archivo comprimido." };
        // ZeroOrOne arity lets this argument be left out; GetValue then gives null, and that null
        // helps select the query branch below.
        var texto = new Argument<string?>("comentario")
        {
            Description = "Comentario nuevo. Sin este argumento, se muestra el que haya.",
            Arity = ArgumentArity.ZeroOrOne
        };
        var desdeArchivo = new Option<string?>("--desde-archivo")
        {
            Description = "Lee el comentario del archivo de texto indicado."
        };
        var borrar = new Option<bool>("--borrar") { Description = "Borra el comentario del archivo." };
        var comunes = new OpcionesComunes();

        var comando = new Command("c", "Muestra, cambia o borra el comentario de un archivo.") { Aliases = { "comment" } };
        comando.Arguments.Add(archivo);
        comando.Arguments.Add(texto);
        OpcionesComunes.Agregar(comando, desdeArchivo, borrar, comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            string ruta = resultado.GetValue(archivo)!;
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));
            var manager = new ArchiveManager();
            // Only the provider is used, and the second tuple element is discarded; the same
            // provider also performs the write further down.
            var (proveedor, _) = manager.AbrirParaLeer(ruta);

            string? nuevo = resultado.GetValue(texto);
            string? desde = resultado.GetValue(desdeArchivo);
            bool quitar = resultado.GetValue(borrar);

            // A comment file replaces any positional text: nuevo is overwritten with the file's
            // contents.
            if (desde is not null)
            {
                // A missing comment file stops the command here, before the archive is read or
                // changed.
                if (!File.Exists(desde))
                    throw new DravoRioException($"No existe el archivo de comentario '{desde}'.");
                nuevo = await File.ReadAllTextAsync(desde, ct).ConfigureAwait(false);
            }

            // Sin nada que cambiar, se consulta.
            if (nuevo is null && !quitar)
            {
                var info = await proveedor.ObtenerInformacionAsync(ruta, ArchiveOptions.Predeterminadas, ct)
                                          .ConfigureAwait(false);
                if (salida.Json)
                {
                    // The JSON includes soportado so a caller can tell "no comment" apart from
                    // "this format cannot hold one"; comentario can be null.
                    Salida.EscribirJson(new
                    {
                        archivo     = Path.GetFullPath(ruta),
                        formato     = proveedor.Capacidades.Nombre,
                        soportado   = proveedor.Capacidades.SoportaComentarioDeArchivo,
                        comentario  = info.Comentario
                    });
                    return Resultados.Exito;
                }

                // The capability check on this query path only changes the message, so querying a
                // format without comments still succeeds.
                if (!proveedor.Capacidades.SoportaComentarioDeArchivo)
                    salida.Linea($"El formato {proveedor.Capacidades.Nombre} no guarda comentarios.");
                else if (string.IsNullOrEmpty(info.Comentario))
                    salida.Linea("El archivo no tiene comentario.");
                else
                    // El comentario se escribe tal cual, sin decorado.
                    Console.Out.WriteLine(info.Comentario);
                return Resultados.Exito;
            }

            // On the write path, a format without comments is an error, raised before
            // EstablecerComentarioAsync is called.
            if (!proveedor.Capacidades.SoportaComentarioDeArchivo)
                throw new UnsupportedFormatException(
                    $"El formato {proveedor.Capacidades.Nombre} no guarda comentarios. ZIP si los admite.")
                { Formato = proveedor.Capacidades.Nombre };

            // --borrar wins over any text: `c a.zip "hola" --borrar` passes null, and the output
            // reads "Comentario borrado.".
            await proveedor.EstablecerComentarioAsync(ruta, quitar ? null : nuevo, ArchiveOptions.Predeterminadas, ct)
                           .ConfigureAwait(false);

            if (salida.Json)
                Salida.EscribirJson(new
                {
                    archivo    = Path.GetFullPath(ruta),
                    comentario = quitar ? null : nuevo,
                    borrado    = quitar
                });
            else
                salida.Linea(quitar ? "Comentario borrado." : "Comentario guardado.");
            return Resultados.Exito;
        }));
        return comando;
    }
}
