namespace DravoRio.Core.Formats.Zip
{
    /// <summary>Nivel de fuerza del cifrado AES de WinZip.</summary>
    public enum FuerzaAes
    {
        /// <summary>AES de 128 bits.</summary>
        Aes128 = 1,
        /// <summary>AES de 192 bits.</summary>
        Aes192 = 2,
        /// <summary>AES de 256 bits.</summary>
        Aes256 = 3,
    }
}
