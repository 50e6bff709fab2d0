using System.Diagnostics;
using System.Formats.Tar;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Formats.Comun;
using DravoRio.Core.IO;
using DravoRio.Core.Options;
using DravoRio.Core.Paths;
using DravoRio.Core.Progress;
using DravoRio.Core.Util;

namespace DravoRio.Core.Formats.Tar;

/// <summary>
/// Lectura y escritura de tar, suelto o dentro de una capa de compresión (<c>.tar.gz</c>,
/// <c>.tar.bz2</c>, <c>.tar.xz</c>, <c>.tar.zst</c>…): el contenedor dice qué capa hay que quitar o
/// poner. Lee ustar, pax y los nombres largos de GNU, enlaces, permisos y fechas. Editar escribe un
/// tar nuevo en un temporal, que luego sustituye al archivo.
/// </summary>
internal static class TarNucleo
{
    /// <summary>El archivo en disco, o sus volúmenes numerados como un solo flujo.</summary>
    public static Stream AbrirLectura(string ruta) => Volumenes.AbrirLectura(ruta);

    /// <summary>El tar ya sin la capa de compresión del contenedor.</summary>
    public static Stream AbrirContenido(string ruta, ArchiveFormat contenedor)
    {
        var capa = AbrirLectura(ruta);
        if (contenedor == ArchiveFormat.Tar) return capa;
        try
        {
            return TarCompresionExterna.Descomprimir(capa, contenedor);
        }
        catch
        {
            capa.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Las entradas en orden. Los datos de cada una solo se pueden leer antes de pedir la siguiente.
    /// </summary>
    public static async IAsyncEnumerable<EntradaLeida> LeerAsync(
        string ruta, ArchiveFormat contenedor, [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(ruta);
        var contenido = AbrirContenido(ruta, contenedor);
        await using (contenido.ConfigureAwait(false))
        {
            var lector = new TarReader(contenido, leaveOpen: true);
            await using (lector.ConfigureAwait(false))
            {
                TarEntry? entrada;
                while ((entrada = await lector.GetNextEntryAsync(copyData: false, ct).ConfigureAwait(false)) is not null)
                {
                    // A pax global header describes the archive, not a member.
                    if (entrada.EntryType == TarEntryType.GlobalExtendedAttributes) continue;
                    var nombre = Limpiar(entrada.Name);
                    // "./" as written by "tar -C dir ." names the root itself.
                    if (nombre.Length == 0) continue;
                    yield return Convertir(entrada, nombre, contenedor);
                }
            }

            // Reading the layer to its end makes it check its trailer (the gzip CRC), which lies
            // past the tar end blocks.
            if (contenedor != ArchiveFormat.Tar)
            {
                await contenido.CopyToAsync(Stream.Null, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Totales del archivo; el formato se informa como diga quien llama.</summary>
    public static async Task<ArchiveInfo> InformacionAsync(
        string ruta, ArchiveFormat contenedor, ArchiveFormat formatoInformado, string formatoTexto,
        CancellationToken ct = default)
    {
        int archivos = 0, carpetas = 0;
        long total = 0;
        await foreach (var leida in LeerAsync(ruta, contenedor, ct).ConfigureAwait(false))
        {
            if (leida.Datos.EsDirectorio) carpetas++;
            else { archivos++; total += leida.Datos.Tamano; }
        }

        var fisico = Volumenes.Tamano(ruta);
        return new ArchiveInfo
        {
            Ruta = Path.GetFullPath(ruta),
            Formato = formatoInformado,
            FormatoTexto = formatoTexto,
            TamanoFisico = fisico,
            TotalArchivos = archivos,
            TotalDirectorios = carpetas,
            TamanoTotalDescomprimido = total,
            // A plain tar stores its members as they are; a compressed one only has a total size.
            TamanoTotalComprimido = contenedor == ArchiveFormat.Tar ? total : fisico,
            Solido = contenedor != ArchiveFormat.Tar,
            Metodos = [TarCompresionExterna.Nombre(contenedor)],
        };
    }

    /// <summary>Añade los orígenes; los que ya estaban con el mismo nombre se sustituyen.</summary>
    public static Task<AddResult> AgregarAsync(
        string ruta, ArchiveFormat contenedor, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso, ILogger registro, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        var candidatos = FileCollector.Recolectar(rutasOrigen, opciones, ct);
        // With no existing entries every candidate is written, and each one drops the old entry of
        // the same name.
        var plan = DecisionesDeEdicion.PlanificarActualizacion(
            new Dictionary<string, DateTimeOffset?>(), candidatos, UpdateMode.Agregar);
        return ReescribirAsync(ruta, contenedor, plan, opciones, progreso, registro, ct);
    }

    /// <summary>Actualiza según <see cref="ArchiveOptions.ModoDeActualizacion"/>.</summary>
    public static async Task<AddResult> ActualizarAsync(
        string ruta, ArchiveFormat contenedor, IReadOnlyList<string> rutasOrigen, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso, ILogger registro, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        var candidatos = FileCollector.Recolectar(rutasOrigen, opciones, ct);
        var existentes = new Dictionary<string, DateTimeOffset?>(ArchivePath.ComparadorDeRutas);
        if (Existe(ruta))
        {
            await foreach (var leida in LeerAsync(ruta, contenedor, ct).ConfigureAwait(false))
            {
                existentes[leida.Datos.Ruta] = leida.Datos.FechaModificacion;
            }
        }

        var plan = DecisionesDeEdicion.PlanificarActualizacion(existentes, candidatos, opciones.ModoDeActualizacion);
        return await ReescribirAsync(ruta, contenedor, plan, opciones, progreso, registro, ct).ConfigureAwait(false);
    }

    /// <summary>Quita las entradas que coinciden con alguna máscara, y lo que cuelga de ellas.</summary>
    public static Task<AddResult> EliminarAsync(
        string ruta, ArchiveFormat contenedor, IReadOnlyList<string> mascaras, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso, ILogger registro, CancellationToken ct = default)
    {
        var plan = new PlanDeEdicion([], 0, DecisionesDeEdicion.ParaEliminar(mascaras));
        return ReescribirAsync(ruta, contenedor, plan, opciones, progreso, registro, ct);
    }

    /// <summary>Renombra una entrada, o una carpeta con todo lo que contiene.</summary>
    public static Task<AddResult> RenombrarAsync(
        string ruta, ArchiveFormat contenedor, string viejo, string nuevo, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso, ILogger registro, CancellationToken ct = default)
    {
        var (v, n) = DecisionesDeEdicion.ComprobarRenombrado(viejo, nuevo);
        var plan = new PlanDeEdicion([], 0, DecisionesDeEdicion.ParaRenombrar(v, n));
        return ReescribirAsync(ruta, contenedor, plan, opciones, progreso, registro, ct);
    }

    private static bool Existe(string ruta) => File.Exists(ruta) && new FileInfo(ruta).Length > 0;

    // The tar name as the rest of the Core sees it: no leading "./" and no trailing '/'.
    private static string Limpiar(string nombre)
    {
        while (nombre.StartsWith("./", StringComparison.Ordinal)) nombre = nombre[2..];
        return nombre == "." ? "" : nombre.TrimEnd('/');
    }

    private static EntradaLeida Convertir(TarEntry entrada, string nombre, ArchiveFormat contenedor)
    {
        var tipo = entrada.EntryType;
        var datos = entrada.DataStream;
        return new EntradaLeida
        {
            Datos = new ArchiveEntry
            {
                Ruta = nombre,
                EsDirectorio = tipo == TarEntryType.Directory,
                Tamano = entrada.Length,
                TamanoComprimido = entrada.Length,
                TamanoComprimidoConocido = contenedor == ArchiveFormat.Tar,
                Metodo = TarCompresionExterna.Metodo(contenedor),
                MetodoTexto = TarCompresionExterna.Nombre(contenedor),
                FechaModificacion = entrada.ModificationTime,
                ModoUnix = (int)entrada.Mode,
                EsEnlaceSimbolico = tipo == TarEntryType.SymbolicLink,
            },
            DestinoDelEnlace = tipo == TarEntryType.SymbolicLink ? entrada.LinkName : null,
            EnlaceDuroA = tipo == TarEntryType.HardLink ? Limpiar(entrada.LinkName) : null,
            Abrir = datos is null ? null : _ => Task.FromResult<Stream>(datos),
        };
    }

    /// <summary>
    /// Escribe el tar resultante en un temporal junto al archivo: las entradas viejas que el plan
    /// conserva (con su nombre nuevo, si cambia) y después las del plan; luego pone la capa de
    /// compresión y sustituye al archivo.
    /// </summary>
    private static async Task<AddResult> ReescribirAsync(
        string ruta, ArchiveFormat contenedor, PlanDeEdicion plan, ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso, ILogger registro, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(ruta);
        if (contenedor != ArchiveFormat.Tar && !TarCompresionExterna.PuedeComprimir(contenedor))
        {
            var nombre = TarCompresionExterna.Nombre(contenedor);
            throw new UnsupportedFormatException(
                $"DravoRio lee tar comprimidos con {nombre} pero no los escribe: no tiene compresor {nombre}. " +
                "Usa .tar, .tar.gz, .tar.bz2 o .tar.zst.") { Formato = "tar." + nombre };
        }

        var completa = Path.GetFullPath(ruta);
        var temporal = Path.Combine(Path.GetDirectoryName(completa)!, $".{Path.GetFileName(completa)}.{Guid.NewGuid():N}.tmp");
        // The tar is always written to a seekable file first: the writer cannot copy a member read
        // from a compressed layer straight into another compressed layer.
        var tarTemporal = contenedor == ArchiveFormat.Tar ? temporal : temporal + ".tar";
        var nuevas = new HashSet<string>(plan.AEscribir.Select(e => e.RutaEnArchivo), ArchivePath.ComparadorDeRutas);
        var esperados = plan.AEscribir.Sum(e => e.Tamano);
        var reloj = Stopwatch.StartNew();
        int cambiadas = 0, reemplazadas = 0, procesadas = 0;
        long leidos = 0;

        try
        {
            var salida = new FileStream(tarTemporal, FileMode.CreateNew, FileAccess.ReadWrite);
            await using (salida.ConfigureAwait(false))
            {
                var escritor = new TarWriter(salida, TarEntryFormat.Pax, leaveOpen: true);
                await using (escritor.ConfigureAwait(false))
                {
                    if (Existe(ruta))
                    {
                        var contenido = AbrirContenido(ruta, contenedor);
                        await using (contenido.ConfigureAwait(false))
                        {
                            var lector = new TarReader(contenido, leaveOpen: true);
                            await using (lector.ConfigureAwait(false))
                            {
                                TarEntry? entrada;
                                while ((entrada = await lector.GetNextEntryAsync(copyData: false, ct).ConfigureAwait(false)) is not null)
                                {
                                    if (entrada.EntryType != TarEntryType.GlobalExtendedAttributes)
                                    {
                                        // The rules read a trailing '/' as "folder".
                                        var nombre = Limpiar(entrada.Name);
                                        var clave = entrada.EntryType == TarEntryType.Directory ? nombre + '/' : nombre;
                                        var decidido = plan.Decidir(clave);
                                        if (decidido is null)
                                        {
                                            cambiadas++;
                                            if (nuevas.Contains(nombre)) reemplazadas++;
                                            continue;
                                        }

                                        if (decidido != clave)
                                        {
                                            cambiadas++;
                                            // ustar and v7 headers cannot hold long names; pax can.
                                            if (entrada is not (PaxTarEntry or GnuTarEntry)) entrada = new PaxTarEntry(entrada);
                                            entrada.Name = decidido;
                                        }

                                        // A hard link follows its target when the target is renamed.
                                        if (entrada.EntryType == TarEntryType.HardLink
                                            && plan.Decidir(Limpiar(entrada.LinkName)) is { } destino
                                            && destino != Limpiar(entrada.LinkName))
                                        {
                                            entrada.LinkName = destino;
                                        }
                                    }

                                    await escritor.WriteEntryAsync(entrada, ct).ConfigureAwait(false);
                                }
                            }
                        }
                    }

                    foreach (var item in plan.AEscribir)
                    {
                        ct.ThrowIfCancellationRequested();
                        progreso?.Report(new ArchiveProgress
                        {
                            Fase = ArchivePhase.Comprimiendo, EntradaActual = item.RutaEnArchivo,
                            TotalBytesEntrada = item.Tamano, BytesTotales = leidos, TotalBytesEsperados = esperados,
                            EntradasProcesadas = procesadas, TotalEntradas = plan.AEscribir.Count,
                            Transcurrido = reloj.Elapsed,
                        });
                        await escritor.WriteEntryAsync(
                            item.RutaFisica, item.EsDirectorio ? item.RutaEnArchivo + '/' : item.RutaEnArchivo, ct)
                            .ConfigureAwait(false);
                        leidos += item.Tamano;
                        procesadas++;
                    }
                }
            }

            if (contenedor != ArchiveFormat.Tar)
            {
                progreso?.Report(new ArchiveProgress
                {
                    Fase = ArchivePhase.Finalizando, BytesTotales = leidos, TotalBytesEsperados = esperados,
                    EntradasProcesadas = procesadas, TotalEntradas = plan.AEscribir.Count, Transcurrido = reloj.Elapsed,
                });
                var tar = new FileStream(tarTemporal, FileMode.Open, FileAccess.Read);
                var destino = new FileStream(temporal, FileMode.CreateNew, FileAccess.Write);
                await using (tar.ConfigureAwait(false))
                await using (destino.ConfigureAwait(false))
                {
                    var capa = TarCompresionExterna.Comprimir(destino, contenedor, opciones.Nivel);
                    await using (capa.ConfigureAwait(false))
                    {
                        await tar.CopyToAsync(capa, ct).ConfigureAwait(false);
                    }
                }

                File.Delete(tarTemporal);
            }

            File.Move(temporal, completa, overwrite: true);
        }
        catch
        {
            File.Delete(tarTemporal);
            File.Delete(temporal);
            throw;
        }

        registro.LogDebug("tar {Ruta}: {Escritas} escritas, {Cambiadas} cambiadas o quitadas",
            completa, plan.AEscribir.Count, cambiadas);
        return new AddResult
        {
            EntradasAgregadas = plan.AEscribir.Count - reemplazadas,
            EntradasActualizadas = cambiadas,
            EntradasOmitidas = plan.Omitidas,
            BytesLeidos = leidos,
            BytesEscritos = new FileInfo(completa).Length,
        };
    }
}
