using System.Runtime.CompilerServices;
using System.Text;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Options;
using DravoRio.Core.Util;

namespace DravoRio.Core.Search;

/// <summary>
/// Busca entradas por nombre y líneas de texto dentro de las entradas de uno o varios archivos,
/// a través del proveedor de cada uno.
/// </summary>
public static class Buscador
{
    /// <summary>Longitud máxima del fragmento que acompaña a una línea encontrada.</summary>
    private const int LargoDelFragmento = 200;

    /// <summary>
    /// Devuelve las coincidencias archivo a archivo. Sin <see cref="OpcionesDeBusqueda.Texto"/>
    /// cada entrada cuyo nombre casa con alguna máscara (o todas, sin máscaras) es una coincidencia
    /// con <see cref="Coincidencia.Linea"/> nula; con texto, cada línea que lo contiene.
    /// </summary>
    public static async IAsyncEnumerable<Coincidencia> BuscarAsync(
        IReadOnlyList<string> archivos,
        OpcionesDeBusqueda opciones,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(archivos);
        ArgumentNullException.ThrowIfNull(opciones);

        var gestor = new ArchiveManager();
        var mascaras = GlobMatcher.Construir(opciones.Mascaras);
        var lectura = new ArchiveOptions { Contrasena = opciones.Contrasena };

        foreach (var archivo in archivos)
        {
            var (proveedor, _) = gestor.AbrirParaLeer(archivo);
            var rutaCompleta = Path.GetFullPath(archivo);

            var elegidas = new List<ArchiveEntry>();
            await foreach (var entrada in proveedor.ListarAsync(archivo, lectura, ct).ConfigureAwait(false))
            {
                if (!entrada.EsDirectorio && (mascaras.Count == 0 || GlobMatcher.Seleccionada(entrada.Ruta, mascaras)))
                {
                    elegidas.Add(entrada);
                }
            }

            if (string.IsNullOrEmpty(opciones.Texto))
            {
                foreach (var entrada in elegidas)
                {
                    yield return new Coincidencia(rutaCompleta, entrada.Ruta, entrada.Tamano);
                }
                continue;
            }

            // Entries are read from a temporary extraction of just the chosen ones, the only way
            // every provider offers to their contents.
            var leibles = elegidas.Where(e => e.Tamano <= opciones.TamanoMaximo).ToList();
            if (leibles.Count == 0)
            {
                continue;
            }

            var temporal = Directory.CreateTempSubdirectory("dravorio-buscar-").FullName;
            try
            {
                await proveedor.ExtraerAsync(archivo, temporal, new ExtractOptions
                {
                    Incluir = leibles.Select(e => e.Ruta).ToList(),
                    PoliticaDeSobrescritura = OverwritePolicy.Sobrescribir,
                    Contrasena = opciones.Contrasena,
                }, null, ct).ConfigureAwait(false);

                foreach (var entrada in leibles)
                {
                    // Entries the extraction refused (absolute or "..") must not be read from elsewhere.
                    var fisica = Path.GetFullPath(Path.Combine(temporal, entrada.Ruta));
                    if (!fisica.StartsWith(temporal + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(fisica))
                    {
                        continue;
                    }
                    foreach (var coincidencia in BuscarEnFichero(fisica, rutaCompleta, entrada, opciones))
                    {
                        ct.ThrowIfCancellationRequested();
                        yield return coincidencia;
                    }
                }
            }
            finally
            {
                Directory.Delete(temporal, recursive: true);
            }
        }
    }

    private static IEnumerable<Coincidencia> BuscarEnFichero(string fisica, string archivo, ArchiveEntry entrada, OpcionesDeBusqueda opciones)
    {
        if (!opciones.IncluirBinarios && PareceBinario(fisica))
        {
            yield break;
        }

        var comparacion = opciones.DistinguirMayusculas ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var numero = 0;
        var encontradas = 0;
        foreach (var linea in File.ReadLines(fisica, Encoding.UTF8))
        {
            numero++;
            var posicion = linea.IndexOf(opciones.Texto!, comparacion);
            if (posicion < 0)
            {
                continue;
            }
            yield return new Coincidencia(archivo, entrada.Ruta, entrada.Tamano, numero, Fragmento(linea, posicion));
            if (++encontradas >= opciones.MaximoPorEntrada)
            {
                yield break;
            }
        }
    }

    /// <summary>La linea sin espacios en los extremos, recortada alrededor de lo encontrado si es demasiado larga.</summary>
    private static string Fragmento(string linea, int posicion)
    {
        if (linea.Length <= LargoDelFragmento)
        {
            return linea.Trim();
        }
        var inicio = Math.Clamp(posicion - LargoDelFragmento / 4, 0, linea.Length - LargoDelFragmento);
        return linea.Substring(inicio, LargoDelFragmento).Trim();
    }

    /// <summary>Un byte NUL en los primeros 8 KiB marca el contenido como binario.</summary>
    private static bool PareceBinario(string fisica)
    {
        using var flujo = File.OpenRead(fisica);
        var inicio = new byte[8192];
        var leidos = flujo.ReadAtLeast(inicio, inicio.Length, throwOnEndOfStream: false);
        return Array.IndexOf(inicio, (byte)0, 0, leidos) >= 0;
    }
}
