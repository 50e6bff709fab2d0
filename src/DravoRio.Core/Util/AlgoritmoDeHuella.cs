namespace DravoRio.Core.Util
{
    /// <summary>Algoritmo de huella criptográfica o de suma de verificación.</summary>
    public enum AlgoritmoDeHuella
    {
        /// <summary>CRC-32.</summary>
        Crc32,
        /// <summary>SHA-256.</summary>
        Sha256,
    }
}
