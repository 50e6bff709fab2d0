using DravoRio.Core.Abstractions;

namespace DravoRio.Core.Sfx;

/// <summary>Indicaciones que viajan dentro del autoextraible y que el extractor sigue al ejecutarse.</summary>
public sealed record SfxConfiguracion
{
    /// <summary>Titulo que se muestra al empezar; por omision, el nombre del archivo.</summary>
    public string? Titulo { get; init; }

    /// <summary>Mensaje que se muestra antes de extraer.</summary>
    public string? Mensaje { get; init; }

    /// <summary>Carpeta de destino propuesta; admite variables de entorno.</summary>
    public string? CarpetaDestino { get; init; }

    /// <summary>Programa que se propone ejecutar al terminar, relativo a la carpeta de destino.</summary>
    public string? EjecutarDespues { get; init; }

    /// <summary>Extraer sin preguntar nada.</summary>
    public bool Silencioso { get; init; }

    /// <summary>Que hacer con los ficheros que ya existen en el destino.</summary>
    public OverwritePolicy PoliticaDeSobrescritura { get; init; }

    /// <summary>Entradas del archivo (la rellena <see cref="CreadorDeSfx.CompletarConfiguracionAsync"/>).</summary>
    public int Entradas { get; init; }
}

/// <summary>Lo que hace falta para crear un autoextraible.</summary>
/// <param name="ArchivoComprimido">archivo que se anexa al extractor.</param>
/// <param name="RutaSalida">ejecutable que se crea.</param>
/// <param name="Plataforma">plataforma del extractor (win-x64, linux-x64…); <c>null</c>, la actual.</param>
/// <param name="Configuracion">indicaciones para el extractor; <c>null</c>, las de omision.</param>
/// <param name="RutaIcono">.ico que se pone al ejecutable (solo Windows).</param>
public sealed record OpcionesDeSfx(
    string ArchivoComprimido,
    string RutaSalida,
    string? Plataforma,
    SfxConfiguracion? Configuracion,
    string? RutaIcono = null);

/// <summary>El autoextraible creado.</summary>
public sealed record ResultadoDeSfx
{
    /// <summary>Ruta del ejecutable.</summary>
    public required string Ruta { get; init; }

    /// <summary>Tamano total del ejecutable.</summary>
    public long TamanoTotal { get; init; }

    /// <summary>Bytes del extractor.</summary>
    public long TamanoDelStub { get; init; }

    /// <summary>Bytes del archivo anexado.</summary>
    public long TamanoDelArchivo { get; init; }

    /// <summary>Lo que paso con el icono; <c>null</c> si no se pidio ninguno.</summary>
    public IconoDePe.Resultado? Icono { get; init; }
}
