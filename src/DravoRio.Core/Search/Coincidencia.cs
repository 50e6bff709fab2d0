namespace DravoRio.Core.Search;

/// <summary>
/// Una aparición.
/// </summary>
public sealed record Coincidencia(
    string Archivo,
    string Entrada,
    long Tamano,
    int? Linea = null,
    string? Fragmento = null);
