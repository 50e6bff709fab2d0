using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;
using DravoRio.Core.Exceptions;

namespace DravoRio.Core.Sfx;

/// <summary>Lo que lleva anexado un autoextraible: el archivo y sus indicaciones.</summary>
/// <param name="NombreDelArchivo">nombre del archivo original (da la extension al copiarlo).</param>
/// <param name="Configuracion">indicaciones para el extractor.</param>
/// <param name="InicioDelArchivo">posicion del primer byte del archivo dentro del ejecutable.</param>
/// <param name="LongitudDelArchivo">bytes del archivo.</param>
public sealed record ContenidoDeSfx(
    string NombreDelArchivo, SfxConfiguracion Configuracion, long InicioDelArchivo, long LongitudDelArchivo);

/// <summary>
/// Formato de la cola del autoextraible: extractor, archivo, configuracion en JSON (UTF-8) y un
/// remate fijo de 24 bytes (longitud del archivo y del JSON, int64 little-endian, y la firma).
/// </summary>
public static class ColaDeSfx
{
    private const int LongitudDelRemate = 24;
    private static ReadOnlySpan<byte> Firma => "DRVRSFX1"u8;

    /// <summary>Anexa la configuracion y el remate; el archivo ya esta escrito justo antes.</summary>
    internal static void Escribir(Stream salida, string nombreDelArchivo, SfxConfiguracion configuracion, long longitudDelArchivo)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new CargaDeSfx(nombreDelArchivo, configuracion), ContextoJsonDeSfx.Default.CargaDeSfx);
        salida.Write(json);
        Span<byte> remate = stackalloc byte[LongitudDelRemate];
        BinaryPrimitives.WriteInt64LittleEndian(remate, longitudDelArchivo);
        BinaryPrimitives.WriteInt64LittleEndian(remate[8..], json.Length);
        Firma.CopyTo(remate[16..]);
        salida.Write(remate);
    }

    /// <summary>Lee lo que lleva anexado el ejecutable.</summary>
    /// <exception cref="DravoRioException">no lleva nada anexado o la cola esta danada.</exception>
    public static ContenidoDeSfx Leer(string rutaEjecutable)
    {
        using var flujo = File.OpenRead(rutaEjecutable);
        var total = flujo.Length;
        Span<byte> remate = stackalloc byte[LongitudDelRemate];
        if (total < LongitudDelRemate)
            throw Danado(rutaEjecutable, "es demasiado corto para llevar un archivo anexado");
        flujo.Seek(-LongitudDelRemate, SeekOrigin.End);
        flujo.ReadExactly(remate);
        if (!remate[16..].SequenceEqual(Firma))
            throw Danado(rutaEjecutable, "no termina con la firma del autoextraible (falta la cola o esta cortado)");

        var longitudDelArchivo = BinaryPrimitives.ReadInt64LittleEndian(remate);
        var longitudDelJson = BinaryPrimitives.ReadInt64LittleEndian(remate[8..]);
        var finDelArchivo = total - LongitudDelRemate - longitudDelJson;
        if (longitudDelArchivo <= 0 || longitudDelJson <= 0 || longitudDelJson > 1 << 20
            || finDelArchivo - longitudDelArchivo < 0)
            throw Danado(rutaEjecutable, "las longitudes de su cola no caben en el fichero");

        var json = new byte[longitudDelJson];
        flujo.Seek(finDelArchivo, SeekOrigin.Begin);
        flujo.ReadExactly(json);
        CargaDeSfx? carga;
        try
        {
            carga = JsonSerializer.Deserialize(json, ContextoJsonDeSfx.Default.CargaDeSfx);
        }
        catch (JsonException ex)
        {
            throw Danado(rutaEjecutable, "su configuracion no es JSON valido: " + ex.Message);
        }
        if (carga?.Configuracion is null || string.IsNullOrEmpty(carga.Nombre))
            throw Danado(rutaEjecutable, "su configuracion esta incompleta");

        return new ContenidoDeSfx(Path.GetFileName(carga.Nombre), carga.Configuracion,
            finDelArchivo - longitudDelArchivo, longitudDelArchivo);
    }

    private static DravoRioException Danado(string ruta, string motivo) =>
        new($"El autoextraible '{Path.GetFileName(ruta)}' esta danado: {motivo}.");
}

// The JSON carries the original name beside the configuration, so the copy keeps its extension.
internal sealed record CargaDeSfx(string Nombre, SfxConfiguracion Configuracion);

// Source-generated, so it also works where reflection-based serialization is off (trimmed or AOT hosts).
[JsonSerializable(typeof(CargaDeSfx))]
internal sealed partial class ContextoJsonDeSfx : JsonSerializerContext;
