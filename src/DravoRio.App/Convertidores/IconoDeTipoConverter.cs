using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace DravoRio.App.Convertidores;

/// <summary>
/// Resuelve la clave de tipo de una fila a un icono incluido en la aplicación
/// (<c>Iconos/Tipos</c>). <c>documento-32.png</c> cubre toda clave que no tiene uno propio.
///
/// Las imágenes pesan poco y hay decenas de miles de filas, así que cada tipo se carga una
/// sola vez y todas las filas de ese tipo comparten el mismo pincel. Esos pinceles nunca se liberan.
/// </summary>
public sealed class IconoDeTipoConverter : IValueConverter
{
    /// <summary>
    /// One shared instance, usable from XAML, since all state is static.
    /// </summary>
    public static IconoDeTipoConverter Instancia { get; } = new();

    private static readonly Dictionary<string, IImageBrush?> Cache = new(StringComparer.Ordinal);

    public object? Convert(object? valor, Type tipoDestino, object? parametro,
        CultureInfo cultura)
    {
        // A non-string value becomes "archivo", which loads the document icon. If the key has no
        // icon, or it fails to load, the document icon is used, so the result is null only when
        // that icon is missing too.
        return Obtener(valor as string ?? "archivo") ??
               Obtener("documento");
    }

    public object? ConvertBack(object? valor, Type tipoDestino, object? parametro,
        CultureInfo cultura)
    {
        throw new NotSupportedException("El icono de una fila no se edita.");
    }

    private static IImageBrush? Obtener(string clave)
    {
        // The lock makes the lookup, the load and the store one step, so two callers never load
        // the same key twice or write the dictionary at once.
        lock (Cache)
        {
            if (Cache.TryGetValue(clave, out var cacheado)) return cacheado;
            var pincel = Cargar(clave);
            Cache[clave] = pincel; // también "no hay icono": no se reintenta en cada fila
            return pincel;
        }
    }

    private static IImageBrush? Cargar(string clave)
    {
        // La clave genérica de archivo usa el icono de documento.
        var nombre = clave == "archivo"
            ? "documento"
            : clave;

        // Keys are compared ordinally and go into the path as given, so "Zip" and "zip" are
        // separate entries.
        var uri = new Uri($"avares://DravoRio/Iconos/Tipos/{nombre}-32.png");
        try
        {
            // A missing asset gives null without throwing, and that null is cached like a loaded
            // brush.
            if (!AssetLoader.Exists(uri)) return null;
            using var flujo = AssetLoader.Open(uri);
            return new ImageBrush(new Bitmap(flujo)) { Stretch = Stretch.Uniform };
        }
        // Una imagen ilegible no debe impedir mostrar la fila: queda su texto.
        catch (Exception error) when (error is IOException or ArgumentException)
        {
            return null;
        }
    }
}
