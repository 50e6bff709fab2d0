using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using DravoRio.Core.Exceptions;
using SharpCompress.Common;

namespace DravoRio.Core.Formats.Comun;

/// <summary>
/// SharpCompress reporta los fallos de contrasena de forma distinta segun el momento y el
/// formato: en la cabecera (<see cref="SharpCompress.Common.CryptographicException"/>), al
/// descifrar y comprobar el CRC (<see cref="System.Security.Cryptography.CryptographicException"/>),
/// al omitir una entrada... Todo lo que signifique "esta contrasena no vale" se lleva a la
/// excepcion comun que comparten todos los lectores.
/// </summary>
internal static class ErroresDeSharpCompress
{
    public static DravoRioException Traducir(
        Exception excepcion,
        string rutaArchivo,
        string formato,
        bool hayContrasena,
        Func<bool>? cifrado = null)
    {
        ArgumentNullException.ThrowIfNull(excepcion);

        var nombre = Path.GetFileName(rutaArchivo);

        // Both the library's and the framework's crypto exceptions mean a bad or missing password,
        // whatever stage raised them. A format with no password check (7z) only shows a wrong one as
        // a data failure in what is encrypted.
        if (excepcion is System.Security.Cryptography.CryptographicException or SharpCompress.Common.CryptographicException
            || (hayContrasena && cifrado?.Invoke() == true))
        {
            // With no password given the message asks for one instead of calling it wrong.
            return new WrongPasswordException(hayContrasena
                ? $"La contrasena del archivo {formato} no es correcta."
                : $"El archivo {formato} '{nombre}' esta cifrado: hace falta la contrasena. "
                + "Indicala con -p.");
        }

        if (excepcion is SharpCompress.Common.MultiVolumeExtractionException)
        {
            return new ArchiveCorruptException(
                $"Falta algun volumen del conjunto o no estan todos en la misma carpeta " +
                $"(se empezo por '{nombre}').",
                excepcion);
        }

        if (excepcion is ArchiveException or InvalidFormatException)
        {
            return new ArchiveCorruptException(
                $"El archivo {formato} '{nombre}' no se pudo interpretar: {excepcion.Message}",
                excepcion);
        }

        // Any other failure is reported as a read failure, with the original kept as inner
        // exception.
        return new ArchiveCorruptException(
            $"No se pudo leer el archivo {formato} '{nombre}': {excepcion.Message}",
            excepcion);
    }

    /// <summary>
    /// Envuelve la enumeracion de entradas: los fallos de datos, que no se ven hasta pedir el
    /// siguiente elemento, salen traducidos.
    /// </summary>
    public static IEnumerable<T> Recorrer<T>(
        IEnumerable<T> origen,
        string rutaArchivo,
        string formato,
        bool hayContrasena,
        Func<bool>? cifrado = null)
    {
        ArgumentNullException.ThrowIfNull(origen);

        // Driven by hand because a yield return cannot sit inside a try that has a catch.
        using var recorredor = origen.GetEnumerator();

        while (true)
        {
            T actual;
            try
            {
                if (!recorredor.MoveNext())
                {
                    break;
                }
                actual = recorredor.Current;
            }
            catch (Exception ex) when (ErroresDeDatos.EsDanoDeDatos(ex))
            {
                throw Traducir(ex, rutaArchivo, formato, hayContrasena, cifrado);
            }

            // Yielding outside the try keeps errors thrown by the consumer from being rewrapped.
            yield return actual;
        }
    }
}
