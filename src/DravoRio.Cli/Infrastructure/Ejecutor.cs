using DravoRio.Core.Exceptions;

namespace DravoRio.Cli.Infrastructure;

/// <summary>
/// Ejecuta la accion de un verbo y convierte sus excepciones en codigos de salida de
/// <see cref="ExitCodes"/>, con una sola linea en la salida de error.
/// </summary>
internal static class Ejecutor
{
    /// <summary>Devuelve el codigo de la accion o el de la excepcion que la detuvo.</summary>
    public static async Task<int> EjecutarAsync(Func<Task<int>> accion)
    {
        try
        {
            return await accion().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Known failures show their own message; anything else also names its type, since the
            // message alone may not say what went wrong. No stack trace either way.
            Console.Error.WriteLine(ex switch
            {
                OperationCanceledException => "dravorio: cancelado.",
                DravoRioException or IOException or UnauthorizedAccessException or InvalidDataException
                    => $"dravorio: {ex.Message}",
                _ => $"dravorio: error inesperado ({ex.GetType().Name}): {ex.Message}",
            });
            return CodigoDe(ex);
        }
    }

    /// <summary>Codigo de salida de una excepcion, de la mas concreta a la mas general.</summary>
    public static int CodigoDe(Exception ex) => ex switch
    {
        OperationCanceledException => ExitCodes.Cancelado,
        WrongPasswordException => ExitCodes.ErrorContrasena,
        ArchiveCorruptException or InvalidDataException => ExitCodes.ErrorCrc,
        _ => ExitCodes.ErrorFatal,
    };
}
