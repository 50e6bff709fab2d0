namespace DravoRio.Core.Exceptions;

/// <summary>
/// Decide qué fallos (no cancelación, no agotamiento de memoria, no los tipos propios de formato, contraseña o seguridad) son «daño de datos» y,
/// por tanto, deben volver como <see cref="ArchiveCorruptException"/> en vez de relanzarse. Sólo mira la excepción recibida: no recorre
/// <see cref="Exception.InnerException"/> ni desembrolla un <see cref="AggregateException"/>.
/// </summary>
public static class ErroresDeDatos
{
  /// <summary>
  /// Decide si <paramref name="excepcion"/> es un fallo de integridad interpretable (<c>true</c>). Devuelve <c>false</c> para una cancelación, un
  /// agotamiento de recursos, una interrupción del hilo, un <see cref="ArgumentNullException"/>, un recurso ya liberado, o una de las excepciones
  /// de formato no compatible, contraseña equivocada o archivo inseguro, que quienes llaman tratan aparte.
  /// </summary>
  /// <param name="excepcion">la excepción que señaló uno de los intentos, nunca <c>null</c>.</param>
  public static bool EsDanoDeDatos(Exception excepcion)
  {
    // A null argument throws instead of returning false, so a missing exception is never reported
    // as corrupt data.
    ArgumentNullException.ThrowIfNull(excepcion);
    // Each "is not" also matches subclasses, so a TaskCanceledException counts as cancellation.
    // ArchiveCorruptException and any other DravoRioException outside the three excluded types
    // return true. Adding a new exception type that callers handle separately requires excluding
    // it here.
    return excepcion is not OperationCanceledException and not OutOfMemoryException
      and not StackOverflowException and not ThreadInterruptedException
      and not ArgumentNullException and not ObjectDisposedException
      and not UnsupportedFormatException and not WrongPasswordException and not UnsafeArchiveException;
  }
}
