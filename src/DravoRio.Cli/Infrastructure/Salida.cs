using System.Text.Encodings.Web;
using System.Text.Json;
using DravoRio.Core.Abstractions;

namespace DravoRio.Cli.Infrastructure;

/// <summary>
/// Lo que un verbo escribe: texto o un documento JSON en la salida estandar, avisos en la de error.
/// </summary>
internal sealed class Salida(bool json, bool silencioso)
{
    private static readonly JsonSerializerOptions OpcionesJson = new()
    {
        WriteIndented = true,
        // Keeps accented names readable instead of \u escapes.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>El resultado se da en JSON.</summary>
    public bool Json { get; } = json;

    /// <summary>Sin mensajes informativos ni progreso.</summary>
    public bool Silencioso { get; } = silencioso;

    /// <summary>Mensaje de "haciendo X..."; callado en JSON y con -q.</summary>
    public void Info(string texto)
    {
        if (!Json && !Silencioso)
        {
            Console.Out.WriteLine(texto);
        }
    }

    /// <summary>Linea de resultado en la salida estandar; callada con -q.</summary>
    public void Linea(string texto)
    {
        if (!Silencioso)
        {
            Console.Out.WriteLine(texto);
        }
    }

    /// <summary>Aviso en la salida de error, tambien en JSON y con -q.</summary>
    public void Aviso(string texto) => Console.Error.WriteLine($"aviso: {texto}");

    /// <summary>Una linea por incidencia (gravedad, entrada, mensaje) en la salida de error.</summary>
    public void MostrarIncidencias(IEnumerable<ArchiveIssue> incidencias)
    {
        foreach (var i in incidencias)
        {
            Console.Error.WriteLine(string.IsNullOrEmpty(i.Entrada)
                ? $"{i.Gravedad}: {i.Mensaje}"
                : $"{i.Gravedad}: {i.Entrada}: {i.Mensaje}");
        }
    }

    /// <summary>Escribe <paramref name="documento"/> como JSON en la salida estandar.</summary>
    public static void EscribirJson(object documento) =>
        Console.Out.WriteLine(JsonSerializer.Serialize(documento, OpcionesJson));
}
