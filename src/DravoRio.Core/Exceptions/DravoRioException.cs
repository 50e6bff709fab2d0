namespace DravoRio.Core.Exceptions;

/// <summary>
/// Raíz de las excepciones del proyecto.
/// </summary>
public class DravoRioException : Exception
{
  /// <param name="mensaje">explicación.</param>
  public DravoRioException(string mensaje)
    : base(mensaje)
  {
  }

  /// <param name="mensaje">explicación.</param>
  /// <param name="interna">excepción original.</param>
  public DravoRioException(string mensaje, Exception interna)
    : base(mensaje, interna)
  {
  }
}

/// <summary>
/// Señala un daño de datos en el archivo.
/// </summary>
public sealed class ArchiveCorruptException : DravoRioException
{
  /// <param name="mensaje">explicación.</param>
  public ArchiveCorruptException(string mensaje)
    : base(mensaje)
  {
  }

  /// <param name="mensaje">explicación.</param>
  /// <param name="interna">excepción original.</param>
  public ArchiveCorruptException(string mensaje, Exception interna)
    : base(mensaje, interna)
  {
  }

  /// <summary>entrada dañada en el archivo, cuando se conoce.</summary>
  public string? Entrada { get; init; }
}

/// <summary>
/// Señala que un archivo cifrado no se descifra con la contraseña con la que se intentó.
/// </summary>
public sealed class WrongPasswordException : DravoRioException
{
  /// <param name="mensaje">explicación.</param>
  public WrongPasswordException(string mensaje)
    : base(mensaje)
  {
  }

  /// <summary>archivo cuya contraseña pedimos, cuando se conoce.</summary>
  public string? Entrada { get; init; }
}

/// <summary>
/// Señala un formato o una estructura que no se puede leer.
/// </summary>
public sealed class UnsupportedFormatException : DravoRioException
{
  /// <param name="mensaje">explicación.</param>
  public UnsupportedFormatException(string mensaje)
    : base(mensaje)
  {
  }

  /// <summary>formato no reconocido al que apuntaba el contenedor (si se conoció), o el término que nombra la limitación del soporte.</summary>
  public string? Formato { get; init; }
}

/// <summary>
/// Señala una entrada del archivo que se rechaza por insegura.
/// </summary>
public sealed class UnsafeArchiveException : DravoRioException
{
  /// <param name="mensaje">explicación.</param>
  public UnsafeArchiveException(string mensaje)
    : base(mensaje)
  {
  }

  /// <summary>entrada del archivo que no se atendió.</summary>
  public string? Entrada { get; init; }
}
