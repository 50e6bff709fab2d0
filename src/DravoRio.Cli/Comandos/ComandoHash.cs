/*
 * Computes file fingerprints for the h command in two modes. By default each existing path is read
 * from disk by Hashes.DeArchivoAsync with the algorithms chosen by Elegir. Results are either
 * printed per file or collected into one JSON document. With --dentro, each path is instead opened
 * as an archive, and the CRC-32 stored for every non-directory entry is listed. Both modes return
 * success only when they produced at least one row, and ExitCodes.Advertencia otherwise.
 */
using System.CommandLine;
using DravoRio.Cli.Infrastructure;
using DravoRio.Core;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Options;
using DravoRio.Core.Util;

namespace DravoRio.Cli.Comandos;

/// <summary>
/// Huella de archivos: CRC-32 y SHA-256.
///
/// Es util para comprobar que un envio de archivos llego intacto: calcula el hash
/// del archivo tal cual esta en disco, que es el mismo que se calcularia con
/// sha256sum o Get-FileHash.
/// </summary>
internal static class ComandoHash
{
    public static Command Crear()
    {
        var rutas = new Argument<string[]>("rutas")
        {
            Description = "Archivos de los que calcular la huella.",
            Arity = ArgumentArity.OneOrMore,
        };

        var algoritmo = new Option<string[]>("--algoritmo", "-a")
        {
            Description = "crc32, sha256 o ambos. Por omision, los dos.",
            Arity = ArgumentArity.ZeroOrMore,
        };

        var dentro = new Option<bool>("--dentro")
        {
            Description = "Muestra los CRC que guarda el archivo comprimido para cada entrada.",
        };

        var comunes = new OpcionesComunes();

        var comando = new Command("h", "Calcula la huella (CRC-32, SHA-256) de uno o varios archivos.");
        comando.Aliases.Add("hash");
        comando.Arguments.Add(rutas);

        OpcionesComunes.Agregar(
            comando,
            algoritmo,
            dentro,
            comunes.Contrasena,
            comunes.Json,
            comunes.Silencioso);

        comando.SetAction((resultado, ct) => Ejecutor.EjecutarAsync(async () =>
        {
            var objetivos = resultado.GetValue(rutas)!;
            var salida = new Salida(resultado.GetValue(comunes.Json), resultado.GetValue(comunes.Silencioso));

            // Algorithm names are parsed before the --dentro branch, so an unknown name throws
            // DravoRioException even when only stored CRCs are being listed.
            var algoritmos = Elegir(resultado.GetValue(algoritmo));

            if (resultado.GetValue(dentro))
            {
                return await MostrarCrcInternosAsync(objetivos, salida, resultado, comunes, ct)
                    .ConfigureAwait(false);
            }

            var huellas = new List<Huella>();
            foreach (var objetivo in objetivos)
            {
                // Cancellation is checked once per file, before each hash starts.
                ct.ThrowIfCancellationRequested();

                // A missing path gives a warning and is skipped rather than ending the command; if
                // every path is missing, huellas stays empty and the exit code is a warning.
                if (!File.Exists(objetivo))
                {
                    salida.Aviso($"No existe: {objetivo}");
                    continue;
                }

                var huella = await Hashes.DeArchivoAsync(objetivo, algoritmos, ct).ConfigureAwait(false);
                huellas.Add(huella);

                // In JSON mode nothing is printed per file; all results are written together in a
                // single document after the loop.
                if (!salida.Json)
                {
                    Mostrar(huella, salida);
                }
            }

            if (salida.Json)
            {
                Salida.EscribirJson(new
                {
                    algoritmos = algoritmos.Select(a => a.ToString().ToLowerInvariant()),
                    archivos = huellas.Select(h => new
                    {
                        ruta = Path.GetFullPath(h.Nombre),
                        bytes = h.Bytes,
                        crc32 = h.Crc32,
                        sha256 = h.Sha256,
                    }),
                });
            }

            return huellas.Count > 0 ? Resultados.Exito : ExitCodes.Advertencia;
        }));

        return comando;
    }

    /// <summary>
    /// Lista el CRC que el archivo comprimido guarda para cada entrada.
    ///
    /// El CRC-32 solo existe en el archivo comprimido, no en el original, asi
    /// que esto es lo que permite comprobar si un envio se rompio en disco o en
    /// la red sin guardar copias de cada archivo.
    /// </summary>
    private static async Task<int> MostrarCrcInternosAsync(
        string[] objetivos,
        Salida salida,
        System.CommandLine.ParseResult resultado,
        OpcionesComunes comunes,
        CancellationToken ct)
    {
        var gestor = new ArchiveManager();
        var opciones = new ArchiveOptions
        {
            Contrasena = LectorDeContrasena.Resolver(resultado.GetValue(comunes.Contrasena)),
        };

        // Each row keeps its archive path, so the JSON output can say which archive an entry came
        // from when several are given.
        var filas = new List<(string archivo, ArchiveEntry entrada)>();

        foreach (var objetivo in objetivos)
        {
            var (proveedor, _) = gestor.AbrirParaLeer(objetivo);

            await foreach (var entrada in proveedor.ListarAsync(objetivo, opciones, ct).ConfigureAwait(false))
            {
                // Directory entries have no data to checksum, so they are left out of both the
                // listing and the row count.
                if (entrada.EsDirectorio)
                {
                    continue;
                }

                filas.Add((objetivo, entrada));

                if (!salida.Json)
                {
                    // X8 pads to eight upper-case hex digits, so a CRC of 0x1A2B prints as
                    // 00001A2B. Entries without a stored CRC show eight dashes in text and null in
                    // JSON.
                    var crc = entrada.TieneCrc ? entrada.Crc32.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) : "--------";
                    salida.Linea($"{crc}  {entrada.Tamano,12}  {entrada.Ruta}");
                }
            }
        }

        if (salida.Json)
        {
            Salida.EscribirJson(new
            {
                archivos = filas.Select(f => new
                {
                    comprimido = Path.GetFullPath(f.archivo),
                    ruta = f.entrada.Ruta,
                    tamano = f.entrada.Tamano,
                    crc32 = f.entrada.TieneCrc ? f.entrada.Crc32.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) : null,
                }),
            });
        }

        return filas.Count > 0 ? Resultados.Exito : ExitCodes.Advertencia;
    }

    private static void Mostrar(Huella huella, Salida salida)
    {
        var nombre = Path.GetFileName(huella.Nombre);
        // Each line is printed only when that hash value is non-null.
        if (huella.Crc32 is { } crc)
        {
            salida.Linea($"CRC32   {crc}  {nombre}");
        }
        if (huella.Sha256 is { } sha)
        {
            // SHA-256 is printed in lower case, in the sha256sum layout of hash, two spaces, then
            // name.
            salida.Linea($"SHA256  {sha.ToLowerInvariant()}  {nombre}");
        }
    }

    private static IReadOnlyCollection<AlgoritmoDeHuella> Elegir(string[]? pedidos)
    {
        // With no --algoritmo values, both CRC-32 and SHA-256 are computed.
        if (pedidos is null || pedidos.Length == 0)
        {
            return new[] { AlgoritmoDeHuella.Crc32, AlgoritmoDeHuella.Sha256 };
        }

        var elegidos = new List<AlgoritmoDeHuella>();
        foreach (var pedido in pedidos)
        {
            // Names are trimmed and matched case-insensitively, with short aliases, so " SHA-256"
            // selects Sha256. The first unknown name aborts with an exception listing the valid
            // ones.
            switch (pedido.Trim().ToLowerInvariant())
            {
                case "crc" or "crc32":
                    elegidos.Add(AlgoritmoDeHuella.Crc32);
                    break;
                case "sha" or "sha256" or "sha-256":
                    elegidos.Add(AlgoritmoDeHuella.Sha256);
                    break;
                default:
                    throw new Core.Exceptions.DravoRioException(
                        $"Algoritmo desconocido: '{pedido}'. Validos: crc32, sha256. " +
                        "No hay MD5 ni SHA-1 a proposito: estan rotos y darian una garantia falsa.");
            }
        }
        return elegidos;
    }
}
