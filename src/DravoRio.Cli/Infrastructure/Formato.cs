using System.Globalization;

namespace DravoRio.Cli.Infrastructure;

/// <summary>Textos de tamanos, porcentajes, enteros y fechas para la consola.</summary>
internal static class Formato
{
    private static readonly string[] Unidades = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>Tamano en unidades binarias: "512 B", "1,5 KB", "150 MB".</summary>
    public static string Tamano(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double valor = bytes;
        var unidad = 0;
        while (valor >= 1024 && unidad < Unidades.Length - 1)
        {
            valor /= 1024;
            unidad++;
        }

        return string.Format(CultureInfo.CurrentCulture, valor >= 100 ? "{0:0} {1}" : "{0:0.0} {1}", valor, Unidades[unidad]);
    }

    /// <summary>Porcentaje con un decimal: "75,0 %".</summary>
    public static string Ratio(double porciento) => string.Format(CultureInfo.CurrentCulture, "{0:0.0} %", porciento);

    /// <summary>Entero con separador de miles.</summary>
    public static string Entero(long valor) => valor.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>Fecha local de ancho fijo (16): "2024-05-01 13:45"; sin fecha, espacios.</summary>
    public static string Fecha(DateTimeOffset? fecha) =>
        fecha is { } f ? f.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : new string(' ', 16);
}
