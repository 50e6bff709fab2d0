using System.IO;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Paths;
using DravoRio.Core.Util;

namespace DravoRio.Core.Formats.Comun;

/// <summary>
/// Una entrada del archivo de origen, con lo que hace falta para comprobarla y para copiarla.
/// </summary>
internal sealed class EntradaLeida
{
    public required ArchiveEntry Datos { get; init; }

    public Func<CancellationToken, Task<Stream>>? Abrir { get; init; }

    public string? DestinoDelEnlace { get; init; }

    /// <summary>Cuando no es nulo este bloque copia el de la entrada con ese nombre en vez de llevar datos propios.</summary>
    public string? EnlaceDuroA { get; init; }

    /// <summary>
    /// Size may be an estimate, not a value read from the header.
    /// </summary>
    public bool TamanoEsEstimado { get; init; }
}

/// <summary>
/// Lo que el escritor sabe de los datos antes de recorrerlos, para los formatos que avisan de
/// lo que van a producir antes de producirlo.
/// </summary>
internal readonly record struct ResumenPrevio(int TotalEntradas, long TotalBytes)
{
    /// <summary>
    /// Zero counts stand for "not known" rather than an empty archive.
    /// </summary>
    public static ResumenPrevio Desconocido { get; } = new(0, 0);
}
