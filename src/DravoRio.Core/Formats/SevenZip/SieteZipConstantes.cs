namespace DravoRio.Core.Formats.SevenZip;

/// <summary>Las partes fijas de una cabecera de firma y de una cabecera de archivo de 7z.</summary>
/// <remarks>
/// Son los identificadores del formato (7zFormat.txt); cada uno ocupa un solo byte.
/// </remarks>
internal static class SieteZipConstantes
{
    /// <summary>La version del formato que se escribe: 0.4.</summary>
    public const byte VersionMayor = 0, VersionMenor = 4;

    /// <summary>Seis bytes de firma, dos de version, cuatro de CRC y los veinte que ese CRC cubre.</summary>
    public const int TamanoCabeceraDeFirma = 32;

    /// <summary>El CRC de la cabecera de firma cubre los veinte bytes que vienen despues de el.</summary>
    public const int BytesCubiertosPorElCrc = 20;

    /// <summary>
    /// These values are fixed by the 7z format. Changing any one makes the written header
    /// unreadable by other readers.
    /// </summary>
    public const byte
        IdFin = 0x00,
        IdCabecera = 0x01,
        IdPropiedadesDelArchivo = 0x02,
        IdFlujosAdicionales = 0x03,
        IdFlujosPrincipales = 0x04,
        IdInformacionDeArchivos = 0x05,

        IdInformacionDeEmpaquetado = 0x06,
        IdInformacionDeDesempaquetado = 0x07,
        IdSubflujos = 0x08,

        IdTamano = 0x09,
        IdCrc = 0x0A,

        IdCarpeta = 0x0B,
        IdTamanosDeSalidaDeCoders = 0x0C,
        IdNumeroDeSubflujos = 0x0D,

        IdSinFlujo = 0x0E,
        IdArchivoVacio = 0x0F,
        IdAnti = 0x10,
        IdNombre = 0x11,
        IdFechaCreacion = 0x12,
        IdFechaAcceso = 0x13,
        IdFechaModificacion = 0x14,
        IdAtributos = 0x15,
        IdComentario = 0x16,

        IdCabeceraCodificada = 0x17,
        IdPosicionInicial = 0x18,
        IdRelleno = 0x19;

    /// <summary>En el byte de banderas de un coder, la mitad baja da el tamano de su id.</summary>
    public const byte MascaraTamanoDeId = 0x0F;

    /// <summary>
    /// Both flags are combined with the id size in a coder's flags byte. LZMA, with three id bytes
    /// and properties, gives 0x20 | 0x03 = 0x23. Copy, with one byte and no properties, gives 0x01.
    /// </summary>
    public const byte
        // Un coder de mas de una entrada o de mas de una salida.
        BanderaCoderComplejo = 0x10,
        // El coder lleva propiedades.
        BanderaConPropiedades = 0x20;

    /// <summary>La bandera que dice que los dieciseis bits altos llevan el modo de Unix, y el atributo de directorio.</summary>
    public const uint AtributoExtensionUnix = 0x8000, AtributoDirectorio = 0x10;

    /// <summary>Los seis bytes de marca con los que empieza un 7z.</summary>
    public static ReadOnlySpan<byte> Firma => [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C];

    /// <summary>El coder que copia los datos tal cual.</summary>
    public static ReadOnlySpan<byte> CoderCopy => [0x00];

    /// <summary>El id del coder LZMA.</summary>
    public static ReadOnlySpan<byte> CoderLzma => [0x03, 0x01, 0x01];

    /// <summary>El id del coder LZMA2.</summary>
    public static ReadOnlySpan<byte> CoderLzma2 => [0x21];

    /// <summary>
    /// Elegir throws for PPMd, so no coder is built with this id.
    /// </summary>
    public static ReadOnlySpan<byte> CoderPpmd => [0x03, 0x04, 0x01];

    public static ReadOnlySpan<byte> CoderBzip2 => [0x04, 0x02, 0x02];

    /// <summary>
    /// Every id here is at most three bytes, well within the fifteen that MascaraTamanoDeId can
    /// express.
    /// </summary>
    public static ReadOnlySpan<byte> CoderDeflate => [0x04, 0x01, 0x08];
}
