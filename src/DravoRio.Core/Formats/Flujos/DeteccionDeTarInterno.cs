using DravoRio.Core.Abstractions;
using DravoRio.Core.Detection;
using DravoRio.Core.Formats.Tar;

namespace DravoRio.Core.Formats.Flujos;

// Decide, sin confiar en extensiones, si una capa de compresión externa esconde
// un tar dentro.
internal static class DeteccionDeTarInterno
{
    private const int TamanoDeBloque = 512;

    // Abre la capa, lee el primer bloque de 512 bytes del contenido y lo juzga por su
    // cabecera. Cualquier fallo es "no", para no estropear archivos que nunca fueron tar.
    public static bool HayTarDentro(string rutaArchivo, ArchiveFormat contenedor)
    {
        // A plain tar needs no layer opened.
        if (contenedor == ArchiveFormat.Tar)
        {
            return true;
        }

        // An unsupported compression layer answers "no" without opening the file.
        if (!TarCompresionExterna.PuedeDescomprimir(contenedor))
        {
            return false;
        }

        try
        {
            using Stream capa = TarNucleo.AbrirLectura(rutaArchivo);
            using Stream descomprimido = TarCompresionExterna.Descomprimir(capa, contenedor);

            // Un tar tiene al menos un bloque completo; si el contenido es más corto, no es tar.
            Span<byte> bloque = stackalloc byte[TamanoDeBloque];
            // The header is judged only when a full 512-byte block came back, so a short stream
            // never reaches the detector.
            return LeerLoQueHaya(descomprimido, bloque) == TamanoDeBloque
                && FormatDetector.DetectarEnCabecera(bloque).Formato == ArchiveFormat.Tar;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException)
        {
            // Only I/O, data-format and not-supported errors count as "no"; any other exception
            // still propagates to the caller.
            return false;
        }
    }

    // Un flujo puede entregar menos de lo pedido en cada lectura; se lee hasta llenar
    // el destino o llegar al final.
    private static int LeerLoQueHaya(Stream flujo, Span<byte> destino)
    {
        int hasta = 0;
        while (hasta < destino.Length)
        {
            int leido = flujo.Read(destino.Slice(hasta));
            // A read of zero means end of stream; without this break the loop would spin forever
            // on short content.
            if (leido == 0)
            {
                break;
            }
            hasta += leido;
        }
        return hasta;
    }
}
