using System.Globalization;
using System.Security.Cryptography;
using DravoRio.Core.IO;

namespace DravoRio.Core.Util;

/// <summary>
/// Huella de un flujo de datos: tamaño + CRC-32 + SHA-256.
/// CRC-32 en hexadecimal mayúsculas de ocho dígitos; SHA-256 en hex
/// mayúsculas de 64.
/// </summary>
public sealed record Huella(
    string Nombre,
    long Bytes,
    string Crc32,
    string Sha256);

/// <summary>
/// Cálculo de <see cref="Huella"/> sobre cualquier flujo de lectura, en
/// tránsito.
/// </summary>
public static class Hashes {
    /// <summary>Lee el flujo entero hasta el final y devuelve su huella.</summary>
    public static async Task<Huella> CalcularAsync(
        Stream origen,
        string nombre,
        IReadOnlyCollection<AlgoritmoDeHuella> algoritmos,
        CancellationToken ct = default) {
        ArgumentNullException.ThrowIfNull(origen);
        ArgumentNullException.ThrowIfNull(algoritmos);

        bool quiereCrc = algoritmos.Contains(AlgoritmoDeHuella.Crc32);
        bool quiereSha = algoritmos.Contains(AlgoritmoDeHuella.Sha256);
        // The CRC is reset even when not requested; it is only read when quiereCrc is true.
        Crc32 crc = default;
        crc.Reiniciar();

        using IncrementalHash? sha = quiereSha
            ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256)
            : null;

        // The 80 KB buffer matches the FileStream buffer size used by DeArchivoAsync.
        byte[] buffer = new byte[80 * 1024];
        long total = 0;
        int leído;
        while ((leído = await origen.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0) {
            // Bytes are counted even when no algorithm is requested, so the size is always filled
            // in.
            total += leído;
            if (quiereCrc) {
                crc.Agregar(buffer.AsSpan(0, leído));
            }
            sha?.AppendData(buffer, 0, leído);
        }

        // A fingerprint that was not requested is returned as null despite the non-nullable record
        // fields, so callers must check which algorithms they asked for.
        return new Huella(
            nombre,
            total,
            quiereCrc ? crc.Valor.ToString("X8", CultureInfo.InvariantCulture) : null!,
            sha is null ? null! : Convert.ToHexString(sha.GetHashAndReset()));
    }

    /// <summary>Huella de un archivo en disco.</summary>
    public static async Task<Huella> DeArchivoAsync(
        string ruta,
        IReadOnlyCollection<AlgoritmoDeHuella> algoritmos,
        CancellationToken ct = default) {
        ArgumentException.ThrowIfNullOrEmpty(ruta);
        // FileShare.Read lets other readers open the file while it is hashed but blocks writers.
        await using FileStream flujo = new(
            ruta, FileMode.Open, FileAccess.Read, FileShare.Read,
            80 * 1024, useAsync: true);
        return await CalcularAsync(flujo, ruta, algoritmos, ct).ConfigureAwait(false);
    }
}
