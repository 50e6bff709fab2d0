using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;

namespace DravoRio.App.Servicios;

/// <summary>
/// Un tema de color de DravoRio: su paleta, su nombre y su clave.
/// </summary>
/// <param name="Clave">
/// El nombre de su archivo en Temas/Paletas: <c>Claro</c>, <c>Oscuro</c>...
/// </param>
/// <param name="Nombre">Como se dice en el dialogo de los temas de color.</param>
/// <param name="Descripcion">Para que se pueda ver que cambia.</param>
/// <param name="EsOscuro">
/// Si la variante de tema de la aplicacion debe ser la oscura o la clara.
/// </param>
public readonly record struct TemaDeColor(
    string Clave,
    string Nombre,
    string Descripcion,
    bool EsOscuro);

/// <summary>
/// Los temas de color que trae DravoRio y como se aplican.
/// </summary>
/// <remarks>
/// Cada tema es solo una paleta distinta, cargada desde su propio archivo en
/// Temas/Paletas.
/// </remarks>
public static class TemasDeDravoRio
{
    /// <summary>
    /// Todos los temas que la aplicacion ofrece, en el orden en que se enseñan.
    /// </summary>
    public static IReadOnlyList<TemaDeColor> Todos { get; } =
    [
        new(
            Clave: "Claro",
            Nombre: "Claro",
            Descripcion: "Sobre fondo gris claro, el del mockup aprobado.",
            EsOscuro: false),
        new(
            Clave: "Sepia",
            Nombre: "Sepia",
            Descripcion: "Papel calido, sin azul en las superficies.",
            EsOscuro: false),

        new(
            Clave: "Oscuro",
            Nombre: "Oscuro",
            Descripcion: "El tema por omision: el azul marino de la identidad, oscurecido.",
            EsOscuro: true),
        new(
            Clave: "Medianoche",
            Nombre: "Medianoche",
            Descripcion: "Negro de verdad, para pantallas OLED.",
            EsOscuro: true),
        new(
            Clave: "Bosque",
            Nombre: "Bosque",
            Descripcion: "Verde oscuro, con el acento en verde claro.",
            EsOscuro: true),
    ];

    /// <summary>
    /// Lo que se toma cuando la configuracion no sabe cual es.
    /// </summary>
    public static TemaDeColor PorOmision { get; } =
        Todos.First(t => string.Equals(t.Clave, "Oscuro", StringComparison.Ordinal));

    /// <summary>
    /// Encuentra el tema con esa clave.
    /// </summary>
    /// <remarks>
    /// Si no existe, se toma el de por omision.
    /// </remarks>
    public static TemaDeColor Buscar(string clave) =>
        Todos.FirstOrDefault(
            t => string.Equals(t.Clave, clave, StringComparison.OrdinalIgnoreCase),
            PorOmision);

    /// <summary>
    /// Cambia los colores que muestra toda la aplicacion.
    /// </summary>
    /// <remarks>
    /// La paleta va como la primera unidad de recursos: el siguiente cambio la
    /// sustituye en lugar de sumarse.
    /// </remarks>
    public static void Aplicar(TemaDeColor tema)
    {
        // Without a running application there are no resources to change, so the call does
        // nothing.
        if (Application.Current is not { } app)
        {
            return;
        }

        var paleta = new ResourceInclude((Uri?)null)
        {
            Source = new Uri($"avares://DravoRio/Temas/Paletas/{tema.Clave}.axaml"),
        };

        var unidades = app.Resources.MergedDictionaries;

        // This depends on the palette always being the first merged dictionary; any other
        // dictionary placed first would be overwritten.
        if (unidades.Count > 0)
        {
            // La primera unidad es la paleta en uso: se sustituye en su sitio en lugar de
            // añadirse una mas, asi el diccionario no crece con cada cambio.
            unidades[0] = paleta;
        }
        else
        {
            unidades.Add(paleta);
        }

        // The variant is set after the palette so that dark or light base styles match the colours
        // just loaded.
        app.RequestedThemeVariant = tema.EsOscuro ? ThemeVariant.Dark : ThemeVariant.Light;
    }
}
