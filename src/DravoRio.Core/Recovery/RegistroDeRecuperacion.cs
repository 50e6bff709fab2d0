using System.Security.Cryptography;
using System.Text;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.IO;

namespace DravoRio.Core.Recovery;

/// <summary>Lo que se sabe de un archivo frente a su registro de recuperación.</summary>
public sealed record ResultadoDeRecuperacion
{
    /// <summary>Estado del archivo.</summary>
    public EstadoDeRecuperacion Estado { get; init; }

    /// <summary>Trozos de datos en que el registro divide el archivo.</summary>
    public int Trozos { get; init; }

    /// <summary>Trozos de paridad sanos del registro.</summary>
    public int TrozosDeParidad { get; init; }

    /// <summary>Trozos de datos que no casan con su suma de control.</summary>
    public int TrozosDanados { get; init; }

    /// <summary>Trozos reconstruidos y escritos en el archivo.</summary>
    public int TrozosReparados { get; init; }

    /// <summary>Incidencias.</summary>
    public IReadOnlyList<ArchiveIssue> Incidencias { get; init; } = [];
}

/// <summary>
/// Registro de recuperación: un fichero <c>.orr</c> junto al archivo que lo parte en trozos con
/// un CRC-32 cada uno y guarda trozos de paridad XOR de grupos entrelazados (el trozo i va al
/// grupo i mod G). Repara un trozo dañado por grupo, así que un daño seguido de pocos bytes
/// siempre tiene arreglo.
/// </summary>
public static class RegistroDeRecuperacion
{
    private static readonly byte[] Firma = "DROR"u8.ToArray();
    private const int Version = 1;

    /// <summary>Ruta del registro de un archivo: el mismo nombre con <c>.orr</c> añadido.</summary>
    public static string RutaDelRegistro(string rutaArchivo) => rutaArchivo + ".orr";

    /// <summary>
    /// Crea (o sustituye) el registro con paridad de más o menos <paramref name="porcentaje"/> %
    /// del tamaño del archivo.
    /// </summary>
    public static async Task<(string Ruta, long Tamano)> CrearAsync(string rutaArchivo, int porcentaje, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        await using var archivo = AbrirLectura(rutaArchivo);
        var tamano = archivo.Length;
        // About 4096 chunks at most, 64 bytes at least, so the checksum table stays small.
        var trozo = (int)Math.Max(64, (tamano / 4096 + 63) / 64 * 64);
        var trozos = (int)((tamano + trozo - 1) / trozo);
        // Two groups at least, so a damaged run across one chunk boundary can always be rebuilt.
        var grupos = (int)Math.Min(trozos, Math.Max(2, ((long)trozos * porcentaje + 99) / 100));

        var crcs = new uint[trozos];
        var buffer = new byte[trozo];
        using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            for (var i = 0; i < trozos; i++)
            {
                var leidos = await LeerTrozoAsync(archivo, i, buffer, ct).ConfigureAwait(false);
                crcs[i] = Crc32.Calcular(buffer);
                sha.AppendData(buffer, 0, leidos);
            }
            var cabecera = new Cabecera(Path.GetFileName(rutaArchivo), tamano, sha.GetHashAndReset(), trozo, crcs, new uint[grupos]);

            var rutaRegistro = RutaDelRegistro(rutaArchivo);
            var temporal = rutaRegistro + ".tmp";
            await using (var salida = new FileStream(temporal, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024, useAsync: true))
            {
                // The header is written twice: first to reserve its room, then with the parity CRCs.
                var bytesCabecera = cabecera.Serializar();
                await salida.WriteAsync(bytesCabecera, ct).ConfigureAwait(false);
                var paridad = new byte[trozo];
                for (var g = 0; g < grupos; g++)
                {
                    await ParidadAsync(archivo, g, grupos, trozos, -1, paridad, buffer, ct).ConfigureAwait(false);
                    cabecera.CrcsDeParidad[g] = Crc32.Calcular(paridad);
                    await salida.WriteAsync(paridad, ct).ConfigureAwait(false);
                }
                salida.Position = 0;
                await salida.WriteAsync(cabecera.Serializar(), ct).ConfigureAwait(false);
            }
            File.Move(temporal, rutaRegistro, overwrite: true);
            return (rutaRegistro, new FileInfo(rutaRegistro).Length);
        }
    }

    /// <summary>Compara el archivo con su registro sin tocar nada.</summary>
    /// <param name="contrasena">No se usa: el registro trabaja sobre los bytes, cifrados o no.</param>
    public static Task<ResultadoDeRecuperacion> ComprobarAsync(string rutaArchivo, string? contrasena = null, CancellationToken ct = default)
        => ProcesarAsync(rutaArchivo, reparar: false, ct);

    /// <summary>
    /// Repara el archivo en su sitio si el daño cabe en la paridad. Devuelve
    /// <see cref="EstadoDeRecuperacion.Reparado"/> cuando el archivo queda bien (con
    /// <see cref="ResultadoDeRecuperacion.TrozosReparados"/> a 0 si ya lo estaba).
    /// </summary>
    /// <param name="contrasena">No se usa: el registro trabaja sobre los bytes, cifrados o no.</param>
    public static Task<ResultadoDeRecuperacion> RepararAsync(string rutaArchivo, string? contrasena = null, CancellationToken ct = default)
        => ProcesarAsync(rutaArchivo, reparar: true, ct);

    private static async Task<ResultadoDeRecuperacion> ProcesarAsync(string rutaArchivo, bool reparar, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(rutaArchivo);
        var rutaRegistro = RutaDelRegistro(rutaArchivo);
        await using var registro = AbrirLectura(rutaRegistro);
        var cab = await Cabecera.LeerAsync(registro, rutaRegistro, ct).ConfigureAwait(false);
        var incidencias = new List<ArchiveIssue>();
        var nombre = Path.GetFileName(rutaArchivo);

        var danados = new List<int>();
        byte[] hash;
        var buffer = new byte[cab.TamanoTrozo];
        await using (var archivo = AbrirLectura(rutaArchivo))
        {
            // The record names its archive: another name or size is another archive.
            if (archivo.Length != cab.Tamano || !string.Equals(cab.Nombre, nombre, StringComparison.Ordinal))
            {
                incidencias.Add(new ArchiveIssue(IssueSeverity.Error, "",
                    $"El registro es de '{cab.Nombre}' ({cab.Tamano} bytes), no de '{nombre}' ({archivo.Length} bytes)."));
                return new ResultadoDeRecuperacion { Estado = EstadoDeRecuperacion.NoCorresponde, Trozos = cab.Trozos, Incidencias = incidencias };
            }
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            for (var i = 0; i < cab.Trozos; i++)
            {
                var leidos = await LeerTrozoAsync(archivo, i, buffer, ct).ConfigureAwait(false);
                sha.AppendData(buffer, 0, leidos);
                if (Crc32.Calcular(buffer) != cab.CrcsDeDatos[i]) danados.Add(i);
            }
            hash = sha.GetHashAndReset();
        }

        var paridadSana = new bool[cab.Grupos];
        var paridad = new byte[cab.TamanoTrozo];
        for (var g = 0; g < cab.Grupos; g++)
        {
            await LeerParidadAsync(registro, cab, g, paridad, ct).ConfigureAwait(false);
            paridadSana[g] = Crc32.Calcular(paridad) == cab.CrcsDeParidad[g];
            if (!paridadSana[g]) incidencias.Add(new ArchiveIssue(IssueSeverity.Advertencia, "", $"El trozo de paridad {g} del registro esta danado."));
        }

        ResultadoDeRecuperacion Resultado(EstadoDeRecuperacion estado, int reparados = 0) => new()
        {
            Estado = estado,
            Trozos = cab.Trozos,
            TrozosDeParidad = paridadSana.Count(s => s),
            TrozosDanados = danados.Count,
            TrozosReparados = reparados,
            Incidencias = incidencias,
        };

        if (danados.Count == 0)
        {
            if (hash.AsSpan().SequenceEqual(cab.Sha256))
                return Resultado(reparar ? EstadoDeRecuperacion.Reparado : EstadoDeRecuperacion.Intacto);
            incidencias.Add(new ArchiveIssue(IssueSeverity.Error, "", "Los trozos casan pero la huella SHA-256 del archivo no: el dano no se puede localizar."));
            return Resultado(EstadoDeRecuperacion.DemasiadoDanado);
        }

        // One damaged chunk per group, with its parity intact, is what XOR parity can rebuild.
        var porGrupo = danados.GroupBy(i => i % cab.Grupos).ToList();
        var sinArreglo = porGrupo.Where(g => g.Count() > 1 || !paridadSana[g.Key]).ToList();
        if (sinArreglo.Count > 0)
        {
            incidencias.Add(new ArchiveIssue(IssueSeverity.Error, "",
                $"{sinArreglo.Count} de {cab.Grupos} grupos tienen mas trozos danados de los que su paridad repara (uno por grupo)."));
            return Resultado(EstadoDeRecuperacion.DemasiadoDanado);
        }
        if (!reparar) return Resultado(EstadoDeRecuperacion.Reparable);

        // The repair goes to a copy that must match the original SHA-256 before it replaces the archive.
        var copia = rutaArchivo + ".reparando";
        File.Copy(rutaArchivo, copia, overwrite: true);
        try
        {
            await using (var archivo = new FileStream(copia, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 80 * 1024, useAsync: true))
            {
                foreach (var i in danados)
                {
                    var g = i % cab.Grupos;
                    await LeerParidadAsync(registro, cab, g, paridad, ct).ConfigureAwait(false);
                    await ParidadAsync(archivo, g, cab.Grupos, cab.Trozos, i, paridad, buffer, ct).ConfigureAwait(false);
                    archivo.Position = (long)i * cab.TamanoTrozo;
                    await archivo.WriteAsync(paridad.AsMemory(0, (int)Math.Min(cab.TamanoTrozo, cab.Tamano - archivo.Position)), ct).ConfigureAwait(false);
                }
                archivo.Position = 0;
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                int n;
                while ((n = await archivo.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0) sha.AppendData(buffer, 0, n);
                if (!sha.GetHashAndReset().AsSpan().SequenceEqual(cab.Sha256))
                {
                    incidencias.Add(new ArchiveIssue(IssueSeverity.Error, "", "La reconstruccion no da la huella SHA-256 original; el archivo no se ha tocado."));
                    return Resultado(EstadoDeRecuperacion.DemasiadoDanado);
                }
            }
            File.Move(copia, rutaArchivo, overwrite: true);
            return Resultado(EstadoDeRecuperacion.Reparado, danados.Count);
        }
        finally
        {
            File.Delete(copia);
        }
    }

    /// <summary>
    /// XOR sobre <paramref name="acumulado"/> de los trozos del grupo <paramref name="grupo"/> menos
    /// <paramref name="salvo"/>; con -1 parte de cero y, si no, de la paridad guardada.
    /// </summary>
    private static async Task ParidadAsync(Stream archivo, int grupo, int grupos, int trozos, int salvo,
        byte[] acumulado, byte[] buffer, CancellationToken ct)
    {
        if (salvo < 0) Array.Clear(acumulado);
        for (var i = grupo; i < trozos; i += grupos)
        {
            if (i == salvo) continue;
            await LeerTrozoAsync(archivo, i, buffer, ct).ConfigureAwait(false);
            for (var k = 0; k < acumulado.Length; k++) acumulado[k] ^= buffer[k];
        }
    }

    /// <summary>Reads chunk <paramref name="indice"/>, zero-padded past the end; returns the real byte count.</summary>
    private static async Task<int> LeerTrozoAsync(Stream archivo, int indice, byte[] buffer, CancellationToken ct)
    {
        archivo.Position = (long)indice * buffer.Length;
        var leidos = await archivo.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        Array.Clear(buffer, leidos, buffer.Length - leidos);
        return leidos;
    }

    private static async Task LeerParidadAsync(Stream registro, Cabecera cab, int grupo, byte[] paridad, CancellationToken ct)
    {
        registro.Position = cab.Longitud + (long)grupo * cab.TamanoTrozo;
        var leidos = await registro.ReadAtLeastAsync(paridad, paridad.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        Array.Clear(paridad, leidos, paridad.Length - leidos);
    }

    private static FileStream AbrirLectura(string ruta)
        => new(ruta, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024, useAsync: true);

    /// <summary>
    /// Cabecera del registro: firma, versión, nombre, tamaño y SHA-256 del archivo, tamaño de
    /// trozo, número de trozos y de grupos, y los CRC de cada trozo de datos y de paridad.
    /// </summary>
    private sealed record Cabecera(string Nombre, long Tamano, byte[] Sha256, int TamanoTrozo, uint[] CrcsDeDatos, uint[] CrcsDeParidad)
    {
        public int Trozos => CrcsDeDatos.Length;
        public int Grupos => CrcsDeParidad.Length;
        public int Longitud { get; private init; }

        public byte[] Serializar()
        {
            using var memoria = new MemoryStream();
            using (var w = new BinaryWriter(memoria, Encoding.UTF8, leaveOpen: true))
            {
                w.Write(Firma);
                w.Write(Version);
                w.Write(Nombre);
                w.Write(Tamano);
                w.Write(Sha256);
                w.Write(TamanoTrozo);
                w.Write(Trozos);
                w.Write(Grupos);
                foreach (var c in CrcsDeDatos) w.Write(c);
                foreach (var c in CrcsDeParidad) w.Write(c);
            }
            return memoria.ToArray();
        }

        public static async Task<Cabecera> LeerAsync(Stream registro, string ruta, CancellationToken ct)
        {
            // The header is read from a bounded prefix: name, fixed fields and at most 4096 + 4096 CRCs.
            var prefijo = new byte[(int)Math.Min(registro.Length, 64 * 1024)];
            await registro.ReadExactlyAsync(prefijo, ct).ConfigureAwait(false);
            try
            {
                using var r = new BinaryReader(new MemoryStream(prefijo), Encoding.UTF8);
                if (!r.ReadBytes(Firma.Length).AsSpan().SequenceEqual(Firma) || r.ReadInt32() != Version)
                    throw new EndOfStreamException();
                var nombre = r.ReadString();
                var tamano = r.ReadInt64();
                var sha = r.ReadBytes(32);
                var trozo = r.ReadInt32();
                var datos = new uint[r.ReadInt32()];
                var paridad = new uint[r.ReadInt32()];
                for (var i = 0; i < datos.Length; i++) datos[i] = r.ReadUInt32();
                for (var i = 0; i < paridad.Length; i++) paridad[i] = r.ReadUInt32();
                return new Cabecera(nombre, tamano, sha, trozo, datos, paridad) { Longitud = (int)r.BaseStream.Position };
            }
            catch (Exception ex) when (ex is EndOfStreamException or OverflowException or IOException)
            {
                throw new ArchiveCorruptException($"'{Path.GetFileName(ruta)}' no es un registro de recuperacion valido.", ex);
            }
        }
    }
}
