using DravoRio.Core;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Options;
using DravoRio.Core.Recovery;

namespace DravoRio.Tests.Recuperacion;

public class RegistroDeRecuperacionTests
{
    private static string Archivo(CarpetaTemporal carpeta, string nombre, int semilla)
    {
        var datos = new byte[20_000];
        new Random(semilla).NextBytes(datos);
        var ruta = carpeta.En(nombre);
        File.WriteAllBytes(ruta, datos);
        return ruta;
    }

    private static void Sobrescribir(string ruta, long posicion, int cuantos)
    {
        using var flujo = File.OpenWrite(ruta);
        flujo.Position = posicion;
        flujo.Write(Enumerable.Repeat((byte)0x5A, cuantos).ToArray());
    }

    [Fact]
    public async Task UnosBytesPisadosSeDetectanYSeReparan()
    {
        using var carpeta = new CarpetaTemporal();
        var datos = Archivo(carpeta, "datos.bin", 1);
        var ruta = carpeta.En("x.zip");
        var gestor = new ArchiveManager();
        await gestor.AbrirParaEscribir(ruta).AgregarAsync(ruta, [datos], ArchiveOptions.Predeterminadas);
        var original = File.ReadAllBytes(ruta);
        var (registro, tamano) = await RegistroDeRecuperacion.CrearAsync(ruta, 5);
        Assert.Equal(RegistroDeRecuperacion.RutaDelRegistro(ruta), registro);
        Assert.InRange(tamano, 1_000, 3_000); // 5 % of parity plus a CRC per 64-byte chunk
        Assert.Equal(EstadoDeRecuperacion.Intacto, (await RegistroDeRecuperacion.ComprobarAsync(ruta)).Estado);

        // Ten bytes across a chunk boundary damage two neighbouring chunks of different groups.
        Sobrescribir(ruta, 1_020, 10);
        var comprobado = await RegistroDeRecuperacion.ComprobarAsync(ruta);
        Assert.Equal(EstadoDeRecuperacion.Reparable, comprobado.Estado);
        Assert.Equal(2, comprobado.TrozosDanados);

        var reparado = await RegistroDeRecuperacion.RepararAsync(ruta);
        Assert.Equal(EstadoDeRecuperacion.Reparado, reparado.Estado);
        Assert.Equal(2, reparado.TrozosReparados);
        Assert.Equal(original, File.ReadAllBytes(ruta));
        Assert.Equal(0, (await RegistroDeRecuperacion.RepararAsync(ruta)).TrozosReparados);
        Assert.True((await gestor.AbrirParaLeer(ruta).Proveedor.ProbarAsync(ruta, ArchiveOptions.Predeterminadas)).TodoCorrecto);
    }

    [Fact]
    public async Task UnDanoMayorQueLaParidadNoSeTocaYSeInformaDemasiadoDanado()
    {
        using var carpeta = new CarpetaTemporal();
        var ruta = Archivo(carpeta, "x.zip", 2);
        await RegistroDeRecuperacion.CrearAsync(ruta, 5);
        // 5 % of 20 000 bytes in 64-byte chunks is 16 groups; 2 000 bytes span more than one chunk per group.
        Sobrescribir(ruta, 4_000, 2_000);
        var danado = File.ReadAllBytes(ruta);

        var resultado = await RegistroDeRecuperacion.RepararAsync(ruta);
        Assert.Equal(EstadoDeRecuperacion.DemasiadoDanado, resultado.Estado);
        Assert.Equal(0, resultado.TrozosReparados);
        Assert.Equal(danado, File.ReadAllBytes(ruta));
        Assert.False(File.Exists(ruta + ".reparando"));
    }

    [Fact]
    public async Task UnaParidadDanadaSoloImpideRepararSuGrupo()
    {
        using var carpeta = new CarpetaTemporal();
        var ruta = Archivo(carpeta, "x.zip", 3);
        var (registro, tamano) = await RegistroDeRecuperacion.CrearAsync(ruta, 5);
        // The record ends with the parity chunks; damage the last one and a data chunk of its group (15).
        Sobrescribir(registro, tamano - 10, 4);
        Sobrescribir(ruta, 15 * 64 + 3, 2);

        var resultado = await RegistroDeRecuperacion.ComprobarAsync(ruta);
        Assert.Equal(EstadoDeRecuperacion.DemasiadoDanado, resultado.Estado);
        Assert.Equal(15, resultado.TrozosDeParidad);
    }

    [Fact]
    public async Task ElRegistroDeOtroArchivoNoCorresponde()
    {
        using var carpeta = new CarpetaTemporal();
        // Even a byte-for-byte copy under another name is another archive.
        var x = Archivo(carpeta, "x.zip", 4);
        var y = carpeta.En("y.zip");
        File.Copy(x, y);
        await RegistroDeRecuperacion.CrearAsync(y, 5);
        File.Copy(RegistroDeRecuperacion.RutaDelRegistro(y), RegistroDeRecuperacion.RutaDelRegistro(x));

        Assert.Equal(EstadoDeRecuperacion.NoCorresponde, (await RegistroDeRecuperacion.ComprobarAsync(x)).Estado);
        Assert.Equal(EstadoDeRecuperacion.NoCorresponde, (await RegistroDeRecuperacion.RepararAsync(x)).Estado);
    }

    [Fact]
    public async Task UnRegistroIlegibleEsUnErrorDeDatos()
    {
        using var carpeta = new CarpetaTemporal();
        var x = Archivo(carpeta, "x.zip", 6);
        File.WriteAllText(RegistroDeRecuperacion.RutaDelRegistro(x), "DROR y poco mas");

        await Assert.ThrowsAsync<ArchiveCorruptException>(() => RegistroDeRecuperacion.RepararAsync(x));
    }
}
