namespace DravoRio.App.VistaModelos;

/// <summary>
/// Representa un componente de terceros incluido en la aplicación, con su versión y licencia.
/// </summary>
/// <param name="Nombre">Nombre del componente.</param>
/// <param name="Version">Versión del componente.</param>
/// <param name="Licencia">Licencia del componente.</param>
public readonly record struct ComponenteDeTerceros(
    string Nombre,
    string Version,
    string Licencia)
{
    /// <summary>
    /// Nombre y versión del componente para mostrar.
    /// </summary>
    public string Titulo => $"{Nombre} {Version}";
}
