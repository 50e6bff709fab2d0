using System.CommandLine;
using DravoRio.Cli.Comandos;

namespace DravoRio.Cli.Infrastructure;

/// <summary>Forma <c>comando.Agregar(...)</c> de <see cref="OpcionesComunes.Agregar"/>.</summary>
internal static class ExtensionesDeComando
{
    /// <summary>Agrega las opciones al comando en el orden dado.</summary>
    public static void Agregar(this Command comando, params Option[] opciones) => OpcionesComunes.Agregar(comando, opciones);
}
