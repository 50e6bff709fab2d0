namespace DravoRio.Core.Search;

/// <summary>
/// Criterios para <see cref="Buscador"/>. Por defecto no se descifra
/// ni se busca dentro de los binarios.
/// </summary>
public sealed record OpcionesDeBusqueda
{
    /// <summary>
    /// Defaults to an empty list, never null.
    /// </summary>
    public IReadOnlyList<string> Mascaras { get; init; }
        = Array.Empty<string>();

    /// <summary>
    /// Texto a buscar dentro de las entradas.
    /// </summary>
    public string? Texto { get; init; }

    public bool DistinguirMayusculas { get; init; }

    /// <summary>
    /// Null unless set, which matches the type's rule that nothing is decrypted by default.
    /// </summary>
    public string? Contrasena { get; init; }

    /// <summary>
    /// 64 MiB por defecto.
    /// </summary>
    public long TamanoMaximo { get; init; } = 64L * 1024 * 1024;

    /// <summary>
    /// False by default, so binaries are not searched unless enabled.
    /// </summary>
    public bool IncluirBinarios { get; init; }

    /// <summary>
    /// Cuántas veces puede coincidir un texto en la misma entrada. Por defecto 20.
    /// </summary>
    public int MaximoPorEntrada { get; init; } = 20;
}
