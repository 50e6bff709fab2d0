/*
 * Defines the "b" command (aliases "banco" and "benchmark"), which measures compression ratio and
 * speed by format and level. The options are gathered into an OpcionesDelBanco record, and
 * Banco.EjecutarAsync streams MedidaDelBanco results. Each result is kept in a list and, in text
 * mode, printed at once as a table row under a fixed-width header. In JSON mode nothing is printed
 * until the stream ends, and then the whole list goes out as one object together with the
 * processor and thread counts.
 */
using System.CommandLine;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core.Benchmark;

namespace DravoRio.Cli.Comandos;

internal static class ComandoBanco
{
    public static Command Crear()
    {
        var comunes = new OpcionesComunes();

        var megabytes = new Option<int>("--mb")
        {
            Description = "Megabytes de datos de prueba que se generan.",
            DefaultValueFactory = _ => 32,
        };

        var formatos = new Option<string[]>("--formato")
        {
            Description = "Formatos a probar (--formato .zip --formato .7z). Por omision .zip, .7z y .tar.gz.",
            Arity = ArgumentArity.ZeroOrMore,
        };

        var niveles = new Option<int[]>("--nivel")
        {
            Description = "Niveles a probar (--nivel 1 --nivel 5). Por omision 1, 3 y 5.",
            Arity = ArgumentArity.ZeroOrMore,
        };

        var datos = new Option<string>("--datos")
        {
            Description = "Archivo o carpeta real que usar como datos de prueba en vez de los generados.",
        };

        var comando = new Command("b", "Mide la velocidad y la compresion de cada formato.");
        comando.Aliases.Add("banco");
        comando.Aliases.Add("benchmark");
        comando.Agregar(megabytes, formatos, niveles, datos, comunes.Hilos, comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            var pedidos = resultado.GetValue(formatos) ?? [];
            var nivelesPedidos = resultado.GetValue(niveles) ?? [];

            // Megabytes is clamped to at least 1, so --mb 0 and --mb -5 both become 1.
            var opciones = new OpcionesDelBanco
            {
                Megabytes = Math.Max(1, resultado.GetValue(megabytes)),
                Hilos = resultado.GetValue(comunes.Hilos),
                DatosReales = resultado.GetValue(datos),
            };
            // Formatos and Niveles are replaced only when the user passed values; otherwise the
            // record keeps the values it was built with. Each `with` makes a copy that changes one
            // property.
            if (pedidos.Length > 0)
            {
                // Each format goes through Normalizar, so "ZIP" and ".Zip" both become ".zip".
                opciones = opciones with { Formatos = pedidos.Select(Normalizar).ToList() };
            }
            if (nivelesPedidos.Length > 0)
            {
                // Levels go through the same AlNivel conversion that the other commands use for
                // --nivel.
                opciones = opciones with { Niveles = nivelesPedidos.Select(OpcionesComunes.AlNivel).ToList() };
            }

            // A null or empty --datos falls back to the generated-data message.
            salida.Info(opciones.DatosReales is { Length: > 0 } real
                ? $"Banco de pruebas sobre {Path.GetFileName(real)}..."
                : $"Banco de pruebas con {opciones.Megabytes} MB de datos generados (texto, programa, datos ya comprimidos y registro)...");
            if (!salida.Json)
            {
                salida.Linea(string.Empty);
                // Column widths here must stay aligned with the per-row format below; the dash
                // rule is 60 characters wide to match the total width.
                salida.Linea($"{"Formato",-10} {"Nivel",-10} {"Ratio",8} {"Comprimir",14} {"Extraer",14}");
                salida.Linea(new string('-', 60));
            }

            var medidas = new List<MedidaDelBanco>();
            // Rows appear as each result arrives, but the list is still needed for the JSON output
            // and for the final count.
            await foreach (var medida in Banco.EjecutarAsync(opciones, ct).ConfigureAwait(false))
            {
                medidas.Add(medida);
                if (!salida.Json)
                {
                    // The row widths add up to the 60-character rule: 10 + 1 + 10 + 1 + 8 (7
                    // digits plus "%") + 1 + 14 (9 plus " MB/s") + 1 + 14 = 60.
                    salida.Linea($"{medida.Formato,-10} {medida.Nivel,-10} {medida.Ratio,7:F1}% {medida.CompresionMbps,9:F1} MB/s {medida.ExtraccionMbps,9:F1} MB/s");
                }
            }

            if (salida.Json)
            {
                Salida.EscribirJson(new
                {
                    megabytes = opciones.Megabytes,
                    datos = opciones.DatosReales,
                    procesadores = Environment.ProcessorCount,
                    hilos = opciones.Hilos ?? Environment.ProcessorCount,
                    medidas = medidas.Select(m => new
                    {
                        formato = m.Formato,
                        metodo = m.Metodo,
                        nivel = m.Nivel.ToString(),
                        bytesOriginales = m.BytesOriginales,
                        bytesComprimidos = m.BytesComprimidos,
                        ratio = Math.Round(m.Ratio, 2),
                        compresionMbps = Math.Round(m.CompresionMbps, 2),
                        extraccionMbps = Math.Round(m.ExtraccionMbps, 2),
                        tiempoComprimiendoMs = (long)m.TiempoComprimiendo.TotalMilliseconds,
                        tiempoExtrayendoMs = (long)m.TiempoExtrayendo.TotalMilliseconds,
                    }),
                });
            }
            else
            {
                salida.Linea(string.Empty);
                // The size shown is the original size of the first result, or 0 when no result
                // came back.
                salida.Linea($"{medidas.Count} medida(s) sobre {Formato.Tamano(medidas.FirstOrDefault()?.BytesOriginales ?? 0)} " +
                             $"en {Environment.ProcessorCount} procesador(es).");
                salida.Linea("Los numeros dependen del disco y de los datos: sirven para comparar entre si, no como medida absoluta.");
            }

            return Resultados.Exito;
        }));

        return comando;
    }

    /// <summary>
    /// The format is lower-cased and given a leading dot if it lacks one: "7Z" becomes ".7z" and
    /// ".TAR.GZ" becomes ".tar.gz".
    /// </summary>
    private static string Normalizar(string formato) =>
        formato.StartsWith('.') ? formato.ToLowerInvariant() : "." + formato.ToLowerInvariant();
}
