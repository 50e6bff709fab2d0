/*
 * Defines the "f" command (alias "buscar"), which searches one or more archives by entry-name
 * masks and/or by text inside entry contents. The action builds OpcionesDeBusqueda and consumes
 * the matches that Buscador.BuscarAsync streams. In text mode it prints each match at once through
 * Mostrar, and it collects all of them for the JSON object or the closing count. The exit code is
 * 0 when at least one match was found and 1 otherwise, in both output modes.
 */
using System.CommandLine;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core.Search;

namespace DravoRio.Cli.Comandos;

internal static class ComandoBuscar
{
    public static Command Crear()
    {
        var archivos = new Argument<string[]>("archivos")
        {
            Description = "Archivos comprimidos donde buscar.",
            Arity = ArgumentArity.OneOrMore,
        };

        var mascara = new Option<string[]>("--nombre", "-n")
        {
            Description = "Mascara que debe cumplir el nombre (-n *.txt). Se puede repetir.",
            Arity = ArgumentArity.ZeroOrMore,
        };

        var texto = new Option<string>("--texto", "-t")
        {
            Description = "Texto a buscar dentro del contenido de las entradas.",
        };

        var distinguir = new Option<bool>("--distinguir-mayusculas", "-c")
        {
            Description = "Distingue mayusculas y minusculas al buscar el texto.",
        };

        var binarios = new Option<bool>("--binarios")
        {
            Description = "Mira tambien dentro de las entradas que parecen binarias.",
        };

        // The size string is converted by OpcionesComunes.ATamano.
        var limite = new Option<string>("--max-tamano")
        {
            Description = "No mira dentro de entradas mas grandes que esto (por omision, 64m).",
        };

        var comunes = new OpcionesComunes();
        var comando = new Command("f", "Busca dentro de uno o varios archivos comprimidos.");
        comando.Aliases.Add("buscar");
        comando.Arguments.Add(archivos);
        comando.Agregar(mascara, texto, distinguir, binarios, limite, comunes.Contrasena, comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            var rutas = resultado.GetValue(archivos)!;
            var queTexto = resultado.GetValue(texto);
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            // Any result that is not above zero is replaced by 64 * 1024 * 1024 = 67,108,864
            // bytes.
            var tope = OpcionesComunes.ATamano(resultado.GetValue(limite));
            var opciones = new OpcionesDeBusqueda
            {
                Mascaras = resultado.GetValue(mascara) ?? [],
                Texto = queTexto,
                DistinguirMayusculas = resultado.GetValue(distinguir),
                IncluirBinarios = resultado.GetValue(binarios),
                Contrasena = LectorDeContrasena.Resolver(resultado.GetValue(comunes.Contrasena), paraCrear: false),
                TamanoMaximo = tope > 0 ? tope : 64L * 1024 * 1024,
            };

            // Without --texto, the message leaves out the searched text.
            salida.Info(queTexto is null
                ? $"Buscando en {rutas.Length} archivo(s)..."
                : $"Buscando '{queTexto}' en {rutas.Length} archivo(s)...");

            var encontradas = new List<Coincidencia>();
            await foreach (var coincidencia in Buscador.BuscarAsync(rutas, opciones, ct).ConfigureAwait(false))
            {
                encontradas.Add(coincidencia);

                if (!salida.Json)
                {
                    // Match lines carry the archive name only when more than one archive is
                    // searched.
                    Mostrar(coincidencia, conNombreDeArchivo: rutas.Length > 1);
                }
            }

            if (salida.Json)
            {
                Salida.EscribirJson(new
                {
                    archivos = rutas.Select(Path.GetFullPath),
                    texto = queTexto,
                    coincidencias = encontradas.Count,
                    resultados = encontradas.Select(c => new
                    {
                        archivo = c.Archivo,
                        entrada = c.Entrada,
                        tamano = c.Tamano,
                        linea = c.Linea,
                        fragmento = c.Fragmento,
                    }),
                });
                // The same 0/1 rule as text mode applies here, so a caller can test for matches
                // with --json as well.
                return encontradas.Count > 0 ? 0 : 1;
            }

            salida.Linea(string.Empty);
            salida.Linea(encontradas.Count == 0
                ? "Sin coincidencias."
                : $"{encontradas.Count} coincidencia(s) en {encontradas.Select(c => (c.Archivo, c.Entrada)).Distinct().Count()} entrada(s).");

            return encontradas.Count > 0 ? 0 : 1;
        }));

        return comando;
    }

    /// <summary>
    /// Writes one match straight to standard output, not through Salida.
    /// </summary>
    private static void Mostrar(Coincidencia coincidencia, bool conNombreDeArchivo)
    {
        var prefijo = conNombreDeArchivo ? Path.GetFileName(coincidencia.Archivo) + "::" : string.Empty;

        // A match with no line number is printed as its size, right-aligned in 10 characters,
        // followed by the entry name.
        if (coincidencia.Linea is null)
        {
            Console.Out.WriteLine($"  {Formato.Tamano(coincidencia.Tamano),10}  {prefijo}{coincidencia.Entrada}");
            return;
        }

        // Otherwise the format is "entry:line: fragment", for example "  a.zip::docs/x.txt:12:
        // ..." when the prefix is on.
        Console.Out.WriteLine($"  {prefijo}{coincidencia.Entrada}:{coincidencia.Linea}: {coincidencia.Fragmento}");
    }
}
