using System.IO.Compression;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.IO;

namespace DravoRio.Core.Formats.Zip;

/// <summary>Lo que salio de reconstruir un ZIP.</summary>
/// <param name="Origen">El archivo danado, que no se modifica.</param>
/// <param name="Destino">El archivo reconstruido.</param>
/// <param name="Recuperadas">Entradas copiadas al destino.</param>
/// <param name="Descartadas">Entradas encontradas pero incompletas o con datos danados.</param>
/// <param name="BytesRecuperados">Tamano descomprimido de las entradas recuperadas.</param>
/// <param name="Incidencias">Una por entrada descartada o por problema del archivo.</param>
public sealed record ResultadoDeReconstruccion(
    string Origen, string Destino, int Recuperadas, int Descartadas, long BytesRecuperados,
    IReadOnlyList<ArchiveIssue> Incidencias);

/// <summary>
/// Reconstruye un ZIP cuyo directorio central falta o esta danado: recorre las cabeceras locales
/// del principio al final y escribe en un archivo nuevo las entradas completas, con un directorio
/// central nuevo. El original no se toca.
/// </summary>
public static class ZipReparacion
{
    private const int MaximoNombre = 4096;

    /// <summary>Reconstruye <paramref name="origen"/> en <paramref name="destino"/>.</summary>
    public static async Task<ResultadoDeReconstruccion> ReconstruirAsync(string origen, string destino, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(origen);
        ArgumentException.ThrowIfNullOrEmpty(destino);
        if (string.Equals(Path.GetFullPath(origen), Path.GetFullPath(destino), StringComparison.Ordinal))
        {
            throw new DravoRioException("El archivo reconstruido no puede sustituir al original.");
        }

        var incidencias = new List<ArchiveIssue>();
        int recuperadas = 0, descartadas = 0;
        long bytes = 0;
        await using var entrada = Volumenes.AbrirLectura(origen);
        await using var salida = new FileStream(destino, FileMode.Create, FileAccess.ReadWrite);
        var escritor = new EscritorZip(salida);
        var cabecera = new byte[30];
        for (var posicion = BuscarFirma(entrada, 0, EstructuraZip.FirmaLocal); posicion >= 0;)
        {
            ct.ThrowIfCancellationRequested();
            entrada.Position = posicion;
            var local = LeerLocal(entrada, cabecera, posicion);
            if (local is null)
            {
                // Not a usable header (a stray signature inside some data): keep looking.
                posicion = BuscarFirma(entrada, posicion + 1, EstructuraZip.FirmaLocal);
                continue;
            }

            var (datos, inicioDatos) = local.Value;
            var motivo = Comprobar(entrada, datos, inicioDatos);
            if (motivo is null)
            {
                await escritor.CopiarAsync(entrada, datos, null, ct).ConfigureAwait(false);
                recuperadas++;
                bytes += datos.Descomprimido;
                posicion = BuscarFirma(entrada, inicioDatos + datos.Comprimido, EstructuraZip.FirmaLocal);
            }
            else
            {
                descartadas++;
                incidencias.Add(new ArchiveIssue(IssueSeverity.Error, datos.Nombre, motivo));
                posicion = BuscarFirma(entrada, posicion + 4, EstructuraZip.FirmaLocal);
            }
        }
        escritor.Terminar(null);

        if (recuperadas + descartadas == 0)
        {
            incidencias.Add(new ArchiveIssue(IssueSeverity.Error, "", "No se encontro ninguna cabecera local de ZIP."));
        }
        return new ResultadoDeReconstruccion(origen, destino, recuperadas, descartadas, bytes, incidencias);
    }

    /// <summary>
    /// Lee la cabecera local en <paramref name="posicion"/>. Si los tamanos van en un descriptor
    /// detras de los datos, los busca alli. Devuelve <c>null</c> si no parece una cabecera.
    /// </summary>
    private static (EntradaCentral Datos, long InicioDatos)? LeerLocal(Stream flujo, byte[] c, long posicion)
    {
        if (flujo.ReadAtLeast(c, 30, throwOnEndOfStream: false) < 30) return null;
        int largoNombre = EstructuraZip.U16(c, 26), largoExtra = EstructuraZip.U16(c, 28);
        if (largoNombre == 0 || largoNombre > MaximoNombre) return null;
        var nombre = new byte[largoNombre];
        var extra = new byte[largoExtra];
        if (flujo.ReadAtLeast(nombre, largoNombre, false) < largoNombre || flujo.ReadAtLeast(extra, largoExtra, false) < largoExtra)
        {
            return null;
        }
        var inicioDatos = posicion + 30 + largoNombre + largoExtra;
        var banderas = EstructuraZip.U16(c, 6);
        uint crc = EstructuraZip.U32(c, 14);
        long comprimido = EstructuraZip.U32(c, 18), descomprimido = EstructuraZip.U32(c, 22);
        var z = EstructuraZip.BuscarExtra(extra, 0x0001);
        if ((comprimido == 0xFFFFFFFF || descomprimido == 0xFFFFFFFF) && z >= 0 && z + 20 <= extra.Length)
        {
            // A local zip64 field carries both sizes.
            descomprimido = BitConverter.ToInt64(extra, z + 4);
            comprimido = BitConverter.ToInt64(extra, z + 12);
        }
        if ((banderas & EstructuraZip.BanderaDescriptor) != 0 && comprimido == 0)
        {
            // Streamed entry: the descriptor whose compressed size matches the distance travelled.
            var d = new byte[16];
            for (var p = BuscarFirma(flujo, inicioDatos, EstructuraZip.FirmaDescriptor); p >= 0;
                 p = BuscarFirma(flujo, p + 1, EstructuraZip.FirmaDescriptor))
            {
                flujo.Position = p;
                if (flujo.ReadAtLeast(d, 16, false) == 16 && EstructuraZip.U32(d, 8) == p - inicioDatos)
                {
                    (crc, comprimido, descomprimido) = (EstructuraZip.U32(d, 4), p - inicioDatos, EstructuraZip.U32(d, 12));
                    break;
                }
            }
        }
        var datos = new EntradaCentral
        {
            NombreEnBytes = nombre,
            VersionHecha = EstructuraZip.U16(c, 4),
            VersionNecesaria = EstructuraZip.U16(c, 4),
            Banderas = banderas,
            Metodo = EstructuraZip.U16(c, 8),
            HoraDos = EstructuraZip.U16(c, 10),
            FechaDos = EstructuraZip.U16(c, 12),
            Crc = crc,
            Comprimido = comprimido,
            Descomprimido = descomprimido,
            Extra = EstructuraZip.Quitar(extra, 0x0001),
            // A name ending in '/' is a folder; MS-DOS directory attribute for the rebuilt entry.
            AtributosExternos = nombre[^1] == '/' ? 0x10u : 0,
            Desplazamiento = posicion,
        };
        return (datos, inicioDatos);
    }

    /// <summary>Por que no se puede recuperar la entrada, o <c>null</c> si esta completa y su CRC cuadra.</summary>
    private static string? Comprobar(Stream flujo, EntradaCentral datos, long inicioDatos)
    {
        if (inicioDatos + datos.Comprimido > flujo.Length)
        {
            return "La entrada esta cortada: el archivo termina antes que sus datos.";
        }
        // Only plain stored and deflated data can be checked here; the rest is copied as found.
        if ((datos.Banderas & 1) != 0 || datos.Metodo is not (0 or 8) || datos.Descomprimido == 0)
        {
            return null;
        }
        flujo.Position = inicioDatos;
        var crudo = new LimitadoParaLeer(flujo, datos.Comprimido);
        try
        {
            using Stream datosReales = datos.Metodo == 8 ? new DeflateStream(crudo, CompressionMode.Decompress, leaveOpen: true) : crudo;
            Crc32 crc = default;
            crc.Reiniciar();
            var buffer = new byte[81920];
            int n;
            while ((n = datosReales.Read(buffer)) > 0) crc.Agregar(buffer.AsSpan(0, n));
            return crc.Valor == datos.Crc ? null : "Los datos de la entrada estan danados (CRC incorrecto).";
        }
        catch (InvalidDataException ex)
        {
            return "Los datos de la entrada estan danados: " + ex.Message;
        }
    }

    /// <summary>Posicion de la siguiente <paramref name="firma"/> a partir de <paramref name="desde"/>, o -1.</summary>
    private static long BuscarFirma(Stream flujo, long desde, uint firma)
    {
        Span<byte> patron = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(patron, firma);
        var buffer = new byte[65536];
        for (var inicio = desde; inicio < flujo.Length; inicio += buffer.Length - 3)
        {
            flujo.Position = inicio;
            var n = flujo.ReadAtLeast(buffer, buffer.Length, false);
            var i = buffer.AsSpan(0, n).IndexOf(patron);
            if (i >= 0) return inicio + i;
            if (n < buffer.Length) break;
        }
        return -1;
    }

    /// <summary>Lectura de los <c>n</c> bytes siguientes de otro flujo, sin cerrarlo.</summary>
    private sealed class LimitadoParaLeer(Stream interno, long quedan) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var n = interno.Read(buffer, offset, (int)Math.Min(count, quedan));
            quedan -= n;
            return n;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
