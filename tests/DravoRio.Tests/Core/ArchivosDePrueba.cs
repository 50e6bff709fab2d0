using System.Diagnostics;
using System.Text;
using DravoRio.Core.IO;

namespace DravoRio.Tests.Core;

/// <summary>Archivos de entrada para las pruebas: hechos con herramientas de Debian o a mano.</summary>
internal static class ArchivosDePrueba
{
    /// <summary>Ejecuta una herramienta en la carpeta indicada y exige que termine bien.</summary>
    public static void Ejecutar(string carpeta, string programa, params string[] argumentos)
    {
        var inicio = new ProcessStartInfo(programa) { WorkingDirectory = carpeta, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in argumentos) inicio.ArgumentList.Add(a);
        using var proceso = Process.Start(inicio)!;
        var salida = proceso.StandardOutput.ReadToEndAsync();
        var errores = proceso.StandardError.ReadToEnd();
        proceso.WaitForExit();
        Assert.True(proceso.ExitCode == 0, $"{programa} terminó con {proceso.ExitCode}: {errores}{salida.Result}");
    }

    /// <summary>Escribe "origen/a.txt" (comprimible) y "origen/sub/b.txt" y devuelve la carpeta origen.</summary>
    public static string Origen(CarpetaTemporal carpeta)
    {
        carpeta.Escribir("origen/a.txt", string.Concat(Enumerable.Repeat("linea repetida de prueba\n", 400)));
        carpeta.Escribir("origen/sub/b.txt", "adios");
        return carpeta.En("origen");
    }

    /// <summary>Imagen ISO hecha con genisoimage (Joliet y Rock Ridge) a partir de <see cref="Origen"/>.</summary>
    public static string Iso(CarpetaTemporal carpeta)
    {
        var origen = Origen(carpeta);
        Ejecutar(carpeta.Ruta, "genisoimage", "-quiet", "-J", "-R", "-V", "PRUEBA", "-o", "x.iso", origen);
        return carpeta.En("x.iso");
    }

    /// <summary>ARJ hecho con arj, con subcarpetas, a partir de <see cref="Origen"/>.</summary>
    public static string Arj(CarpetaTemporal carpeta)
    {
        var origen = Origen(carpeta);
        Ejecutar(origen, "arj", "a", "-r", "-y", carpeta.En("x.arj"), "a.txt", "sub");
        return carpeta.En("x.arj");
    }

    /// <summary>
    /// RAR 5.0 con entradas guardadas sin comprimir (método 0), escrito byte a byte según la
    /// descripción publicada del formato: firma, cabecera principal (tipo 1), una cabecera de
    /// fichero (tipo 2) seguida de sus datos por entrada, y cabecera de fin (tipo 5).
    /// </summary>
    public static string Rar5(string ruta, ulong banderasDelArchivo, params (string Nombre, string Contenido)[] entradas)
    {
        var salida = new MemoryStream();
        salida.Write("Rar!\x1A\x07\x01\x00"u8);
        Cabecera(salida, [.. Vint(1), .. Vint(0), .. Vint(banderasDelArchivo)]);
        foreach (var (nombre, contenido) in entradas)
        {
            var datos = Encoding.UTF8.GetBytes(contenido);
            var nombreUtf8 = Encoding.UTF8.GetBytes(nombre);
            // Header flags 0x02: data area follows. File flags 0x04: data CRC32 present.
            Cabecera(salida, [.. Vint(2), .. Vint(0x02), .. Vint((ulong)datos.Length), .. Vint(0x04),
                .. Vint((ulong)datos.Length), .. Vint(0x1A4), .. BitConverter.GetBytes(Crc32.Calcular(datos)),
                .. Vint(0), .. Vint(1), .. Vint((ulong)nombreUtf8.Length), .. nombreUtf8]);
            salida.Write(datos);
        }
        Cabecera(salida, [.. Vint(5), .. Vint(0), .. Vint(0)]);
        File.WriteAllBytes(ruta, salida.ToArray());
        return ruta;
    }

    // CRC32 (4 bytes) of everything from the size field on, then the size (vint) of what follows it.
    private static void Cabecera(Stream salida, byte[] cuerpo)
    {
        byte[] conTamano = [.. Vint((ulong)cuerpo.Length), .. cuerpo];
        salida.Write(BitConverter.GetBytes(Crc32.Calcular(conTamano)));
        salida.Write(conTamano);
    }

    private static byte[] Vint(ulong valor)
    {
        var bytes = new List<byte>();
        do
        {
            var b = (byte)(valor & 0x7F);
            valor >>= 7;
            bytes.Add(valor == 0 ? b : (byte)(b | 0x80));
        } while (valor != 0);
        return [.. bytes];
    }
}
