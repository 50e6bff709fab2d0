using System.CommandLine;
using DravoRio.Cli.Comandos;

namespace DravoRio.Cli;

/// <summary>Punto de entrada de <c>dravorio</c>: arma el comando raiz con todos los verbos y lo ejecuta.</summary>
internal static class Program
{
    /// <summary>Ejecuta la linea de ordenes y devuelve el codigo de salida del verbo.</summary>
    public static Task<int> Main(string[] args) => EjecutarAsync(args);

    /// <summary>
    /// Analiza y ejecuta <paramref name="args"/> con el comando raiz de <see cref="CrearRaiz"/>.
    /// "@lista.txt" llega intacto a los verbos: lo expande FileCollector, que respeta los espacios.
    /// </summary>
    public static Task<int> EjecutarAsync(string[] args, CancellationToken ct = default) =>
        CrearRaiz()
            .Parse(args, new ParserConfiguration { ResponseFileTokenReplacer = null })
            .InvokeAsync(new InvocationConfiguration(), ct);

    /// <summary>El comando raiz con cada verbo.</summary>
    public static RootCommand CrearRaiz() => new("DravoRio: comprime, extrae y gestiona archivos comprimidos.")
    {
        ComandoAgregar.Crear(),
        ComandoExtraer.CrearConRutas(),
        ComandoExtraer.CrearSinRutas(),
        ComandoListar.Crear(),
        ComandoProbar.Crear(),
        ComandoInformacion.Crear(),
        ComandoEditar.CrearActualizar(),
        ComandoEditar.CrearMover(),
        ComandoEditar.CrearEliminar(),
        ComandoEditar.CrearRenombrar(),
        ComandoComentario.Crear(),
        ComandoConvertir.Crear(),
        ComandoBuscar.Crear(),
        ComandoHash.Crear(),
        ComandoBanco.Crear(),
        ComandoRecuperacion.CrearRegistro(),
        ComandoRecuperacion.CrearReparar(),
        ComandoSfx.Crear(),
        ComandoShell.Crear(),
    };
}
