/*
 * Defines two commands: rr writes a recovery record for a file with a chosen percentage of
 * recovery data, and r repairs a damaged file. The r handler picks one of three paths. The choice
 * depends on whether a record exists at the path RegistroDeRecuperacion.RutaDelRegistro derives,
 * and on --comprobar. With a record, r either repairs the file or, with --comprobar, only checks
 * it without changing anything. Without a record, it rebuilds a ZIP from its local headers into a
 * new file. Each path sets its own exit code, and asking for a check when there is no record
 * raises an error.
 */
using System.CommandLine;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Formats.Zip;
using DravoRio.Core.Recovery;

namespace DravoRio.Cli.Comandos;

/// <summary>
/// Registro y reparacion de archivos danados (<c>rr</c> y <c>r</c>). El registro es un archivo aparte, junto al
/// original; si existe se repara con el y, si no, se reconstruye el ZIP desde sus cabeceras locales.
/// </summary>
internal static class ComandoRecuperacion
{
    /// <summary>Construye el comando que crea el registro de recuperacion.</summary>
    public static Command CrearRegistro()
    {
        var archivo = new Argument<string>("archivo") { Description = "Archivo que se quiere proteger." };

        // Defaults to 5 when the option is omitted, and the value is passed unchanged to
        // RegistroDeRecuperacion.CrearAsync.
        var porcentaje = new Option<int>("--percent", "-pc")
        {
            Description = "Porcentaje de datos de recuperacion, de 1 a 50.",
            DefaultValueFactory = _ => 5
        };

        var comunes = new OpcionesComunes();
        var comando = new Command("rr", "Crea un registro de recuperacion para poder reparar el archivo si se dana.");
        comando.Aliases.Add("recovery");
        comando.Arguments.Add(archivo);
        OpcionesComunes.Agregar(comando, porcentaje, comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            var ruta = resultado.GetValue(archivo)!;
            var porciento = resultado.GetValue(porcentaje);
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            salida.Info($"Creando registro de recuperacion al {porciento} % de {Path.GetFileName(ruta)}...");
            // CrearAsync returns the record's path and its size in bytes; both are reported, and
            // JSON output gives the path as absolute.
            var (rutaRegistro, tamano) = await RegistroDeRecuperacion.CrearAsync(ruta, porciento, ct).ConfigureAwait(false);

            if (salida.Json)
            {
                Salida.EscribirJson(new { archivo = Path.GetFullPath(ruta), registro = Path.GetFullPath(rutaRegistro), porcentaje = porciento, bytes = tamano });
            }
            else
            {
                salida.Linea($"Registro creado: {Path.GetFileName(rutaRegistro)} ({Formato.Tamano(tamano)}).");
                salida.Linea("Guardalo junto al archivo: con 'dravorio r' podras reparar danos pequenos.");
            }

            return Resultados.Exito;
        }));

        return comando;
    }

    /// <summary>Construye el comando que repara un archivo danado.</summary>
    public static Command CrearReparar()
    {
        var archivo = new Argument<string>("archivo") { Description = "Archivo danado que se quiere reparar." };

        // Read only on the rebuild path; when a recovery record exists this option has no effect.
        var salidaReconstruida = new Option<string?>("--salida")
        {
            Description = "Donde dejar el ZIP reconstruido. Por omision, junto al original con el sufijo .reparado."
        };

        var soloComprobar = new Option<bool>("--comprobar") { Description = "Solo informa del estado frente al registro de recuperacion, sin tocar nada." };

        var comunes = new OpcionesComunes();
        var comando = new Command("r", "Repara un archivo danado.");
        comando.Aliases.Add("repair");
        comando.Arguments.Add(archivo);
        OpcionesComunes.Agregar(comando, salidaReconstruida, soloComprobar, comunes.Json, comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            var ruta = resultado.GetValue(archivo)!;
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));
            // Only the existence of the record file is tested here; this test decides the path
            // before any option is read.
            var hayRegistro = File.Exists(RegistroDeRecuperacion.RutaDelRegistro(ruta));

            // Checks run in order. A record without --comprobar repairs, and a record with
            // --comprobar only checks. No record with --comprobar is an error, and no record
            // without it rebuilds the ZIP.
            if (hayRegistro && !resultado.GetValue(soloComprobar))
            {
                return await RepararConRegistroAsync(ruta, salida, ct).ConfigureAwait(false);
            }

            if (hayRegistro)
            {
                return await ComprobarConRegistroAsync(ruta, salida, ct).ConfigureAwait(false);
            }

            // With no record to compare against, --comprobar must not fall through to the rebuild,
            // which would write a new file.
            if (resultado.GetValue(soloComprobar))
            {
                throw new DravoRioException(
                    $"No hay registro de recuperacion para '{Path.GetFileName(ruta)}', asi que no hay nada contra lo que comprobar. Crealo con 'dravorio rr'.");
            }

            return await ReconstruirZipAsync(ruta, resultado.GetValue(salidaReconstruida), salida, ct).ConfigureAwait(false);
        }));

        return comando;
    }

    private static async Task<int> RepararConRegistroAsync(string ruta, Salida salida, CancellationToken ct)
    {
        salida.Info($"Reparando {Path.GetFileName(ruta)} con su registro de recuperacion...");
        // RepararAsync is called with only the path and token, so any other parameters keep their
        // defaults.
        var resultado = await RegistroDeRecuperacion.RepararAsync(ruta, ct: ct).ConfigureAwait(false);

        if (salida.Json)
        {
            Salida.EscribirJson(new { archivo = Path.GetFullPath(ruta), estado = resultado.Estado.ToString(), trozos = resultado.Trozos, trozosDeParidad = resultado.TrozosDeParidad, trozosDanados = resultado.TrozosDanados, trozosReparados = resultado.TrozosReparados });
        }
        else
        {
            salida.MostrarIncidencias(resultado.Incidencias);
            // The guarded Reparado arm must come before the plain one. Reparado with zero repaired
            // chunks means the file was already intact.
            var mensaje = resultado.Estado switch
            {
                EstadoDeRecuperacion.Reparado when resultado.TrozosReparados > 0 => $"Reparado: se reconstruyeron {resultado.TrozosReparados} de {resultado.Trozos} trozos.",
                EstadoDeRecuperacion.Reparado => "El archivo ya estaba bien: no habia nada que reparar.",
                EstadoDeRecuperacion.DemasiadoDanado => $"Hay demasiado dano: {resultado.TrozosDanados} trozos mal y solo {resultado.TrozosDeParidad} de paridad utiles.",
                EstadoDeRecuperacion.NoCorresponde => "El registro de recuperacion no corresponde a este archivo.",
                _ => $"Estado: {resultado.Estado}."
            };
            salida.Linea(mensaje);
        }

        // Success only for Reparado, including the nothing-to-repair case; every other state
        // returns ErrorCrc.
        return resultado.Estado == EstadoDeRecuperacion.Reparado ? Resultados.Exito : ExitCodes.ErrorCrc;
    }

    private static async Task<int> ComprobarConRegistroAsync(string ruta, Salida salida, CancellationToken ct)
    {
        var resultado = await RegistroDeRecuperacion.ComprobarAsync(ruta, ct: ct).ConfigureAwait(false);

        if (salida.Json)
        {
            Salida.EscribirJson(new { archivo = Path.GetFullPath(ruta), estado = resultado.Estado.ToString(), trozos = resultado.Trozos, trozosDeParidad = resultado.TrozosDeParidad, trozosDanados = resultado.TrozosDanados });
        }
        else
        {
            // Any state not listed here, including NoCorresponde, is reported as a record that
            // does not belong to this archive.
            var mensaje = resultado.Estado switch
            {
                EstadoDeRecuperacion.Intacto => "El archivo esta intacto.",
                EstadoDeRecuperacion.Reparable => $"Hay {resultado.TrozosDanados} trozos danados de {resultado.Trozos}, y se pueden "
                                                           + "reparar: ejecuta 'dravorio r' sin --comprobar.",
                EstadoDeRecuperacion.DemasiadoDanado => $"Hay {resultado.TrozosDanados} trozos danados y solo {resultado.TrozosDeParidad} "
                                                      + "de paridad: no se puede reparar del todo.",
                _ => "El registro de recuperacion no corresponde a este archivo."
            };
            salida.Linea(mensaje);
        }

        // Only Intacto returns success. Reparable, DemasiadoDanado and any other state return
        // Advertencia rather than ErrorCrc.
        return resultado.Estado == EstadoDeRecuperacion.Intacto ? Resultados.Exito : ExitCodes.Advertencia;
    }

    private static async Task<int> ReconstruirZipAsync(string ruta, string? destinoPedido, Salida salida, CancellationToken ct)
    {
        // Only a file detected as ZIP reaches the rebuild; any other format throws, with the
        // detected format stored in Formato.
        var formato = Core.Detection.FormatDetector.Detectar(ruta).Formato;
        if (formato != Core.Abstractions.ArchiveFormat.Zip)
        {
            throw new UnsupportedFormatException(
                "Sin registro de recuperacion, DravoRio solo sabe reconstruir ZIP recorriendo sus "
                + $"cabeceras locales, y este archivo es {formato}. "
                + "Crea un registro con 'dravorio rr' para poder repararlo en el futuro.")
            {
                Formato = formato.ToString()
            };
        }

        // Without --salida the output goes next to the original, so copia.zip becomes
        // copia.reparado.zip in the same folder and the source file is left as the input.
        var destino = destinoPedido ?? ConSufijoReparado(ruta);
        salida.Info($"Reconstruyendo {Path.GetFileName(ruta)} a partir de sus cabeceras locales...");
        var resultado = await ZipReparacion.ReconstruirAsync(ruta, destino, ct).ConfigureAwait(false);

        if (salida.Json)
        {
            Salida.EscribirJson(new
            {
                origen = resultado.Origen,
                destino = resultado.Destino,
                recuperadas = resultado.Recuperadas,
                descartadas = resultado.Descartadas,
                bytesRecuperados = resultado.BytesRecuperados,
                incidencias = resultado.Incidencias.Select(i => new { gravedad = i.Gravedad.ToString(), entrada = i.Entrada, detalle = i.Mensaje })
            });
        }
        else
        {
            salida.MostrarIncidencias(resultado.Incidencias);
            // The discarded count is shown only when it is nonzero.
            salida.Linea(
                $"Recuperadas {resultado.Recuperadas} entrada(s)"
                + (resultado.Descartadas > 0 ? $", descartadas {resultado.Descartadas}" : "")
                + $" ({Formato.Tamano(resultado.BytesRecuperados)}) en {Path.GetFileName(resultado.Destino)}.");
        }

        // Any discarded entry yields Advertencia, even though the rebuilt file was written.
        return resultado.Descartadas > 0 ? ExitCodes.Advertencia : Resultados.Exito;
    }

    private static string ConSufijoReparado(string ruta)
    {
        // The full path is resolved first so that a bare file name still yields its folder; the ??
        // covers a root path, where GetDirectoryName returns null. Only the last extension is
        // split off, so archivo.tar.gz becomes archivo.tar.reparado.gz.
        var carpeta = Path.GetDirectoryName(Path.GetFullPath(ruta)) ?? ".";
        var nombre = Path.GetFileNameWithoutExtension(ruta);
        var extension = Path.GetExtension(ruta);
        return Path.Combine(carpeta, nombre + ".reparado" + extension);
    }
}
