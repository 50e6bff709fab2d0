namespace DravoRio.Core.IO;

/// <summary>CRC-32 de IEEE (polinomio reflejado 0xEDB88320), acumulable por trozos.</summary>
public struct Crc32
{
    private static readonly uint[] Tabla = CrearTabla();
    private uint _estado;

    /// <summary>Vuelve al valor inicial.</summary>
    public void Reiniciar() => _estado = 0xFFFFFFFF;

    /// <summary>Suma unos bytes.</summary>
    public void Agregar(ReadOnlySpan<byte> datos)
    {
        var c = _estado;
        foreach (var b in datos) c = Tabla[(c ^ b) & 0xFF] ^ (c >> 8);
        _estado = c;
    }

    /// <summary>CRC de lo sumado hasta ahora.</summary>
    public readonly uint Valor => ~_estado;

    /// <summary>CRC de un bloque entero.</summary>
    public static uint Calcular(ReadOnlySpan<byte> datos)
    {
        Crc32 crc = default;
        crc.Reiniciar();
        crc.Agregar(datos);
        return crc.Valor;
    }

    private static uint[] CrearTabla()
    {
        var tabla = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var c = i;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            tabla[i] = c;
        }
        return tabla;
    }
}
