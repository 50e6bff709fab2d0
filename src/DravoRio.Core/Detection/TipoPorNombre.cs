using DravoRio.Core.Abstractions;

namespace DravoRio.Core.Detection;

/// <summary>
/// Dice a qué contenedor corresponde la extensión del nombre del archivo. No abre nada. Una extensión que no corresponde a ninguno devuelve
/// <see cref="Reconocido"/> falso.
/// </summary>
/// <param name="Extension">extensión ya depurada: bajada a minúsculas y sin punto inicial.</param>
/// <param name="Contenedor">contenedor que corresponde, o <see cref="ArchiveFormat.Desconocido"/>.</param>
/// <param name="ContieneTar">el nombre indicaba un TAR, suelto (`.tar`) o comprimido (`.tar.gz`, `.tgz`, …).</param>
public readonly record struct TipoPorNombre(string Extension, ArchiveFormat Contenedor, bool ContieneTar)
{
  /// <summary>Un archivo sin una extensión de la lista; sirve para que los llamadores no pregunten <c>default</c>.</summary>
  public static TipoPorNombre Desconocido { get; } =
    new(string.Empty, ArchiveFormat.Desconocido, false);

  /// <summary>Si la extensión correspondió a uno de los contenedores.</summary>
  public bool Reconocido => Contenedor != ArchiveFormat.Desconocido;
}
