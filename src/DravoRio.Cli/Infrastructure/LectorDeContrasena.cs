using System.Text;
using DravoRio.Core.Exceptions;

namespace DravoRio.Cli.Infrastructure;

/// <summary>Contrasena de <c>-p</c>: la escrita, o preguntada sin eco cuando -p va a secas.</summary>
internal static class LectorDeContrasena
{
    /// <summary>
    /// <c>null</c> (sin -p) da <c>null</c>; un texto se devuelve tal cual; "" (-p a secas) pregunta,
    /// dos veces si <paramref name="paraCrear"/>, y una respuesta vacia da <c>null</c>.
    /// </summary>
    public static string? Resolver(string? valor, bool paraCrear = false)
    {
        if (valor is null || valor.Length > 0)
        {
            return valor;
        }

        var contrasena = Leer("Contrasena: ");
        if (paraCrear && contrasena.Length > 0 && Leer("Repite la contrasena: ") != contrasena)
        {
            throw new DravoRioException("Las contrasenas no coinciden.");
        }

        return contrasena.Length == 0 ? null : contrasena;
    }

    /// <summary>Pregunta en la salida de error y lee una linea sin eco.</summary>
    private static string Leer(string pregunta)
    {
        Console.Error.Write(pregunta);
        // Piped input has no keys to intercept, so the line is read as it comes.
        if (Console.IsInputRedirected)
        {
            var linea = Console.In.ReadLine() ?? "";
            Console.Error.WriteLine();
            return linea;
        }

        var texto = new StringBuilder();
        while (true)
        {
            var tecla = Console.ReadKey(intercept: true);
            if (tecla.Key == ConsoleKey.Enter)
            {
                break;
            }
            if (tecla.Key == ConsoleKey.Backspace)
            {
                if (texto.Length > 0)
                {
                    texto.Length--;
                }
            }
            else if (!char.IsControl(tecla.KeyChar))
            {
                texto.Append(tecla.KeyChar);
            }
        }

        Console.Error.WriteLine();
        return texto.ToString();
    }
}
