/*
 * Implements the l/list command, which reads the entries of an archive and prints them.
 * ArchiveManager opens the archive and returns both the format provider and the detection result.
 * The handler streams every entry the provider yields, under the include masks, exclude masks and
 * password, into a list. It then writes either one JSON object or a fixed-width table through
 * ImprimirTabla. The whole list is gathered before anything is printed because the table's column
 * widths and summary totals depend on every entry.
 */
using System.CommandLine;
using System.Globalization;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Detection;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Options;

namespace DravoRio.Cli.Comandos;

/// <summary>Comando l/list: el contenido de un archivo comprimido sin extraerlo.</summary>
internal static class ComandoListar
{
    /// <summary>Construye el comando y su manejador.</summary>
    public static Command Crear()
    {
        var archivo = new Argument<string>("archivo") { Description = "Archivo comprimido que se quiere listar." };
        var mascaras = new Argument<string[]>("mascaras")
        {
            Description = "Mascaras opcionales para filtrar las entradas (por ejemplo, *.cs).",
            Arity = ArgumentArity.ZeroOrMore
        };
        // A fresh OpcionesComunes is built on each call, so this command gets its own option
        // objects. Only the four passed to Agregar are registered on it.
        var comunes = new OpcionesComunes();

        var comando = new Command("l", "Lista el contenido de un archivo comprimido.");
        comando.Aliases.Add("list");
        comando.Arguments.Add(archivo);
        comando.Arguments.Add(mascaras);
        OpcionesComunes.Agregar(comando, comunes.Excluir, comunes.Contrasena, comunes.Json, comunes.Silencioso);

        // The body passed to Ejecutor.EjecutarAsync returns the command's result code, which is
        // Resultados.Exito on both output paths.
        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            // The null-forgiving operator leans on the archive argument's default single arity,
            // which makes the parser require a value.
            var ruta = resultado.GetValue(archivo)!;
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            var (proveedor, deteccion) = new ArchiveManager().AbrirParaLeer(ruta);
            // Masks written after the archive path become the include list, and a missing value
            // becomes an empty array rather than null. The password goes through
            // LectorDeContrasena.Resolver before it reaches the provider.
            var opciones = new ArchiveOptions
            {
                Incluir = resultado.GetValue(mascaras) ?? Array.Empty<string>(),
                Excluir = resultado.GetValue(comunes.Excluir) ?? Array.Empty<string>(),
                Contrasena = LectorDeContrasena.Resolver(resultado.GetValue(comunes.Contrasena))
            };

            var entradas = new List<ArchiveEntry>();
            // The options travel with the call to ListarAsync, so the masks and password apply
            // inside the provider. The parser's cancellation token is passed along with them.
            await foreach (var entrada in proveedor.ListarAsync(ruta, opciones, ct).ConfigureAwait(false))
            {    
                entradas.Add(entrada);
            }

            if (salida.Json)
            {
                // Compressed size and ratio become null when the entry does not record a
                // compressed size, and crc32 becomes null when there is no CRC, so JSON readers
                // see missing data instead of zeros. The ratio is rounded to two decimals, and the
                // CRC is written as eight uppercase hex digits: 0x1A2B becomes 00001A2B.
                Salida.EscribirJson(new
                {
                    archivo = Path.GetFullPath(ruta),
                    formato = deteccion.Descripcion,
                    entradas = entradas.Count,
                    detalle = entradas.Select(e => new
                    {
                        ruta = e.Ruta,
                        directorio = e.EsDirectorio,
                        tamanoOriginal = e.Tamano,
                        tamanoComprimido = e.TamanoComprimidoConocido ? e.TamanoComprimido : (long?)null,
                        ratio = e.TamanoComprimidoConocido ? (double?)Math.Round(e.Ratio, 2) : null,
                        metodo = e.MetodoTexto,
                        crc32 = e.TieneCrc ? e.Crc32.ToString("X8", CultureInfo.InvariantCulture) : null,
                        cifrado = e.Cifrado,
                        enlaceSimbolico = e.EsEnlaceSimbolico,
                        modificado = e.FechaModificacion,
                        permisos = e.ModoUnix
                    })
                });
                return Resultados.Exito;
            }

            ImprimirTabla(ruta, deteccion, entradas);
            return Resultados.Exito;
        }));

        return comando;
    }

    /// <summary>Tabla del listado, con un resumen al final.</summary>
    private static void ImprimirTabla(string ruta, FormatDetectionResult deteccion,
        IReadOnlyList<ArchiveEntry> entradas)
    {
        Console.Out.WriteLine($"Archivo: {Path.GetFullPath(ruta)}");
        Console.Out.WriteLine($"Formato: {deteccion.Descripcion}");
        Console.Out.WriteLine();

        // Each size column is at least 10 wide and grows to the widest formatted value. The Count
        // check keeps Max from throwing on an empty list. The compressed width is measured over
        // every entry's TamanoComprimido, including entries later printed as n/d.
        var anchoTamano = Math.Max(10, entradas.Count == 0 ? 10 : entradas.Max(e => Formato.Entero(e.Tamano).Length));
        var anchoComprimido = Math.Max(10,
            entradas.Count == 0 ? 10 : entradas.Max(e => Formato.Entero(e.TamanoComprimido).Length));

        // The three leading spaces line up with the two-character type marker and its space at the
        // start of each row.
        var cabecera = "   Fecha            " + "Tamano".PadLeft(anchoTamano) + " "
                       + "Comprimido".PadLeft(anchoComprimido) + "    Ratio  CRC32     C  Nombre";
        Console.Out.WriteLine(cabecera);
        // The separator is 24 characters longer than the header so it reaches into the name
        // column, but never longer than 110.
        Console.Out.WriteLine(new string('-', Math.Min(cabecera.Length + 24, 110)));

        long totalOriginal = 0;
        long totalComprimido = 0;
        // The original size of the files whose compressed size is known, the base of the saving.
        long originalConComprimido = 0;
        var archivos = 0;
        var carpetas = 0;
        // Picks the summary form: it is true as soon as one non-directory entry has a known
        // compressed size.
        var conTamanoComprimido = entradas.Any(e => !e.EsDirectorio && e.TamanoComprimidoConocido);

        var linea = new System.Text.StringBuilder(160);
        foreach (var entrada in entradas)
        {
            linea.Clear();
            // Directories add to the folder count only, never to the byte totals, though their
            // sizes are still printed in the row.
            if (entrada.EsDirectorio)
            {
                carpetas++;
                linea.Append("d  ");
            }
            else
            {
                archivos++;
                totalOriginal += entrada.Tamano;
                // Only files with a known compressed size feed both totalComprimido and
                // originalConComprimido, so the saving compares matching sets even when some sizes
                // are unknown.
                if (entrada.TamanoComprimidoConocido)
                {
                    totalComprimido += entrada.TamanoComprimido;
                    originalConComprimido += entrada.Tamano;
                }

                // Row markers are d for directories, l for symbolic links and - for every other
                // file.
                linea.Append(entrada.EsEnlaceSimbolico ? "l  " : "-  ");
            }

            // Directories always show a compressed size and ratio; files show n/d when the format
            // did not record the compressed size.
            var mostrarComprimido = entrada.EsDirectorio || entrada.TamanoComprimidoConocido;
            linea.Append(Formato.Fecha(entrada.FechaModificacion).PadRight(17));
            linea.Append(Formato.Entero(entrada.Tamano).PadLeft(anchoTamano));
            linea.Append(' ');
            linea.Append((mostrarComprimido ? Formato.Entero(entrada.TamanoComprimido) : "n/d").PadLeft(anchoComprimido));
            linea.Append((mostrarComprimido ? Formato.Ratio(entrada.Ratio) : "n/d").PadLeft(9));
            linea.Append("  ");

            // A missing CRC prints eight dashes, the same width as an eight-digit hex value, so
            // the columns stay aligned.
            linea.Append((entrada.TieneCrc ? entrada.Crc32.ToString("X8", CultureInfo.InvariantCulture) : "--------").PadRight(10));
            // An asterisk in the C column marks an encrypted entry.
            linea.Append(entrada.Cifrado ? "*  " : "   ");
            linea.Append(entrada.Ruta);

            Console.Out.WriteLine(linea.ToString());
        }

        Console.Out.WriteLine(new string('-', Math.Min(cabecera.Length + 24, 110)));
        if (conTamanoComprimido)
        {
            // The saving is a percentage of the original size of the files whose compressed size
            // is known, and zero original bytes yields 0 rather than a division by zero. Example:
            // 1000 bytes packed into 250 gives (1 - 0.25) * 100 = 75.
            var ahorro = originalConComprimido == 0 ? 0 : (1 - (double)totalComprimido / originalConComprimido) * 100;
            Console.Out.WriteLine($"{archivos} archivo(s), {carpetas} carpeta(s). "
                                  + $"Total {Formato.Tamano(totalOriginal)} -> {Formato.Tamano(totalComprimido)} "
                                  + $"({Formato.Ratio(ahorro)} de ahorro).");
        }
        else
        {
            // This branch covers listings where no file has a known compressed size, including an
            // empty archive, so only original bytes are totalled.
            Console.Out.WriteLine($"{archivos} archivo(s), {carpetas} carpeta(s). "
                                  + $"Total {Formato.Tamano(totalOriginal)} sin comprimir.");
            Console.Out.WriteLine("Este formato no guarda el tamano comprimido de cada entrada; usa \"dravorio i\" "
                                  + "para ver la razon de compresion del archivo completo.");
        }
    }
}
