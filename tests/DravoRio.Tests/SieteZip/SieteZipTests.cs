/*
 * Checks 7z in both directions. Archives written through ArchiveManager are tested and extracted
 * by the system 7z command and read back by the provider. Archives made by that command, solid or
 * not and with or without a password, are read, tested and extracted by the provider. Other cases
 * update, delete, rename and comment an archive and confirm the command still reads it, flip one
 * byte in the packed data so the test reports damage, and check that LZMA2 or a password makes
 * writing throw without leaving a file.
 */
using DravoRio.Core;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Options;
using DravoRio.Tests.Core;

namespace DravoRio.Tests.SieteZip;

/// <summary>7z a traves de <see cref="ArchiveManager"/>: lo que escribe DravoRio lo lee el 7z de Debian y al reves.</summary>
public class SieteZipTests
{
    /// <summary>El paquete 7zip de Debian instala 7zz; versiones posteriores tambien 7z.</summary>
    internal static readonly string SieteZ = File.Exists("/usr/bin/7z") ? "7z" : "7zz";

    /// <summary>
    /// An ordinal sort lets the list be compared with literal arrays whatever order the archive
    /// stores.
    /// </summary>
    private static async Task<List<ArchiveEntry>> Listar(string ruta)
        => [.. (await ArchivosDePrueba.Listar(ruta)).OrderBy(e => e.Ruta, StringComparer.Ordinal)];

    /// <summary>Lo de <see cref="ArchivosDePrueba.Origen"/> mas un fichero vacio y una carpeta vacia.</summary>
    private static string Origen(CarpetaTemporal carpeta)
    {
        var origen = ArchivosDePrueba.Origen(carpeta);
        carpeta.Escribir("origen/vacio.txt", "");
        Directory.CreateDirectory(carpeta.En("origen", "hueca"));
        return origen;
    }

    private static void IgualQueElOrigen(CarpetaTemporal carpeta, string destino)
    {
        Assert.Equal(File.ReadAllText(carpeta.En("origen", "a.txt")), File.ReadAllText(Path.Combine(destino, "origen", "a.txt")));
        Assert.Equal("adios", File.ReadAllText(Path.Combine(destino, "origen", "sub", "b.txt")));
        // The empty file must come back with length zero, and the empty folder must survive
        // extraction.
        Assert.Equal(0, new FileInfo(Path.Combine(destino, "origen", "vacio.txt")).Length);
        Assert.True(Directory.Exists(Path.Combine(destino, "origen", "hueca")));
    }

    [Theory]
    [InlineData(CompressionMethod.Almacenar, false)]
    [InlineData(CompressionMethod.Almacenar, true)]
    [InlineData(CompressionMethod.Lzma, false)]
    [InlineData(CompressionMethod.Lzma, true)]
    [InlineData(CompressionMethod.Bzip2, false)]
    [InlineData(CompressionMethod.Bzip2, true)]
    [InlineData(CompressionMethod.Deflate, false)]
    [InlineData(CompressionMethod.Deflate, true)]
    public async Task LoQueEscribeLoLeenDebianYDravoRio(CompressionMethod metodo, bool solido)
    {
        using var carpeta = new CarpetaTemporal();
        var origen = Origen(carpeta);
        var ruta = carpeta.En("x.7z");
        var gestor = new ArchiveManager();

        var escrito = await gestor.AbrirParaEscribir(ruta).AgregarAsync(ruta, [origen],
            new ArchiveOptions { Metodo = metodo, Solido = solido, Hilos = 2, Comentario = "hola 7z" });
        Assert.False(escrito.HuboErrores);
        // Six entries in all: origen, a.txt, hueca, sub, sub/b.txt and vacio.txt, as listed below.
        Assert.Equal(6, escrito.EntradasAgregadas);

        ArchivosDePrueba.Ejecutar(carpeta.Ruta, SieteZ, "t", ruta);
        // -odebian extracts into a debian folder inside the temporary directory.
        ArchivosDePrueba.Ejecutar(carpeta.Ruta, SieteZ, "x", "-odebian", ruta);
        IgualQueElOrigen(carpeta, carpeta.En("debian"));

        var entradas = await Listar(ruta);
        Assert.Equal(["origen", "origen/a.txt", "origen/hueca", "origen/sub", "origen/sub/b.txt", "origen/vacio.txt"],
            entradas.Select(e => e.Ruta));
        // SharpCompress names no method for the 7z Deflate coder.
        Assert.All(entradas.Where(e => e.Tamano > 0 && metodo != CompressionMethod.Deflate), e => Assert.Equal(metodo, e.Metodo));

        var (proveedor, _) = gestor.AbrirParaLeer(ruta);
        var info = await proveedor.ObtenerInformacionAsync(ruta, ArchiveOptions.Predeterminadas);
        Assert.Equal(solido, info.Solido);
        Assert.Equal("hola 7z", info.Comentario);
        // Three files (a.txt, b.txt, vacio.txt) and three folders (origen, hueca, sub).
        Assert.Equal((3, 3), (info.TotalArchivos, info.TotalDirectorios));

        var prueba = await proveedor.ProbarAsync(ruta, ArchiveOptions.Predeterminadas);
        Assert.Empty(prueba.Incidencias);
        // Only the three files count as correct entries, not the folders.
        Assert.Equal(3, prueba.EntradasCorrectas);

        var extraccion = await proveedor.ExtraerAsync(ruta, carpeta.En("propio"), new ExtractOptions());
        Assert.False(extraccion.HuboErrores, string.Join("; ", extraccion.Incidencias));
        IgualQueElOrigen(carpeta, carpeta.En("propio"));
    }

    [Theory]
    [InlineData("-ms=on", null)]
    [InlineData("-ms=off", null)]
    [InlineData("-ms=on", "secreto")]
    public async Task LoQueEscribeDebianLoLeeDravoRio(string solido, string? contrasena)
    {
        using var carpeta = new CarpetaTemporal();
        Origen(carpeta);
        // -p followed by the password makes the 7z command encrypt; with no password no extra
        // argument is passed.
        string[] cifrado = contrasena is null ? [] : ["-p" + contrasena];
        ArchivosDePrueba.Ejecutar(carpeta.Ruta, SieteZ, ["a", solido, .. cifrado, "x.7z", "origen"]);
        var ruta = carpeta.En("x.7z");
        var (proveedor, deteccion) = new ArchiveManager().AbrirParaLeer(ruta);
        Assert.Equal(ArchiveFormat.SevenZip, deteccion.Formato);

        Assert.Contains("origen/sub/b.txt", (await Listar(ruta)).Select(e => e.Ruta));
        var info = await proveedor.ObtenerInformacionAsync(ruta, ArchiveOptions.Predeterminadas);
        // -ms=on writes a solid archive and -ms=off a non-solid one.
        Assert.Equal(solido == "-ms=on", info.Solido);
        Assert.Equal(contrasena is not null, info.TieneEntradasCifradas);

        var prueba = await proveedor.ProbarAsync(ruta, new ArchiveOptions { Contrasena = contrasena });
        Assert.True(prueba.TodoCorrecto, string.Join("; ", prueba.Incidencias));
        Assert.Equal(3, prueba.EntradasCorrectas);

        var extraccion = await proveedor.ExtraerAsync(ruta, carpeta.En("propio"), new ExtractOptions { Contrasena = contrasena });
        Assert.False(extraccion.HuboErrores, string.Join("; ", extraccion.Incidencias));
        IgualQueElOrigen(carpeta, carpeta.En("propio"));
    }

    [Fact]
    public async Task ActualizarEliminarRenombrarYComentarDejanUn7zQueDebianLee()
    {
        using var carpeta = new CarpetaTemporal();
        var origen = Origen(carpeta);
        var ruta = carpeta.En("x.7z");
        var gestor = new ArchiveManager();
        await gestor.AbrirParaEscribir(ruta).AgregarAsync(ruta, [origen], new ArchiveOptions { Solido = true, Comentario = "uno" });
        var proveedor = gestor.AbrirParaLeer(ruta).Proveedor;

        carpeta.Escribir("origen/sub/b.txt", "cambiado");
        // Moving the timestamp five minutes ahead makes b.txt newer than its archived copy, even
        // if the rewrite happens within the same second.
        File.SetLastWriteTimeUtc(carpeta.En("origen", "sub", "b.txt"), DateTime.UtcNow.AddMinutes(5));
        carpeta.Escribir("origen/nuevo.txt", "nuevo");
        var u = await proveedor.ActualizarAsync(ruta, [origen], ArchiveOptions.Predeterminadas);
        // Folders are always rewritten by an update, so they count as replaced along with b.txt.
        Assert.Equal((1, 4), (u.EntradasAgregadas, u.EntradasActualizadas));

        var d = await proveedor.EliminarAsync(ruta, ["origen/hueca"], ArchiveOptions.Predeterminadas);
        // Deleting the empty folder counts as one changed entry.
        Assert.Equal(1, d.EntradasActualizadas);
        var rn = await proveedor.RenombrarAsync(ruta, "origen/sub", "origen/otra", ArchiveOptions.Predeterminadas);
        // Renaming sub moves the folder and its one file, which gives two entries.
        Assert.Equal(2, rn.EntradasActualizadas);
        // The comment survives update, delete and rename until it is set explicitly.
        Assert.Equal("uno", (await proveedor.ObtenerInformacionAsync(ruta, ArchiveOptions.Predeterminadas)).Comentario);
        await proveedor.EstablecerComentarioAsync(ruta, "dos", ArchiveOptions.Predeterminadas);

        ArchivosDePrueba.Ejecutar(carpeta.Ruta, SieteZ, "t", ruta);
        ArchivosDePrueba.Ejecutar(carpeta.Ruta, SieteZ, "x", "-odebian", ruta);
        Assert.Equal("cambiado", File.ReadAllText(carpeta.En("debian", "origen", "otra", "b.txt")));
        Assert.Equal(
            ["origen", "origen/a.txt", "origen/nuevo.txt", "origen/otra", "origen/otra/b.txt", "origen/vacio.txt"],
            (await Listar(ruta)).Select(e => e.Ruta));
        var info = await proveedor.ObtenerInformacionAsync(ruta, ArchiveOptions.Predeterminadas);
        Assert.Equal("dos", info.Comentario);
        Assert.True(info.Solido);
    }

    [Theory]
    [InlineData(CompressionMethod.Almacenar)]
    [InlineData(CompressionMethod.Lzma)]
    public async Task UnFlujoEmpaquetadoDanadoSeInformaComoDano(CompressionMethod metodo)
    {
        using var carpeta = new CarpetaTemporal();
        var origen = ArchivosDePrueba.Origen(carpeta);
        var ruta = carpeta.En("x.7z");
        await new ArchiveManager().AbrirParaEscribir(ruta).AgregarAsync(ruta, [origen], new ArchiveOptions { Metodo = metodo });

        // The packed streams start right after the 32-byte signature header.
        var bytes = File.ReadAllBytes(ruta);
        // Flips one byte 20 bytes into the packed data, leaving the signature header intact, so
        // the archive still opens and the damage shows while decoding.
        bytes[32 + 20] ^= 0x55;
        File.WriteAllBytes(ruta, bytes);

        var prueba = await new ArchiveManager().AbrirParaLeer(ruta).Proveedor.ProbarAsync(ruta, ArchiveOptions.Predeterminadas);
        Assert.True(prueba.EntradasConError > 0);
        Assert.False(prueba.TodoCorrecto);
    }

    [Theory]
    [InlineData(CompressionMethod.Lzma2, null)]
    [InlineData(CompressionMethod.Lzma, "secreto")]
    public async Task NoEscribeLzma2NiCifra(CompressionMethod metodo, string? contrasena)
    {
        using var carpeta = new CarpetaTemporal();
        var origen = ArchivosDePrueba.Origen(carpeta);
        var ruta = carpeta.En("x.7z");
        await Assert.ThrowsAsync<UnsupportedFormatException>(() => new ArchiveManager().AbrirParaEscribir(ruta)
            .AgregarAsync(ruta, [origen], new ArchiveOptions { Metodo = metodo, Contrasena = contrasena }));
        // The refusal happens before any file is created at the path.
        Assert.False(File.Exists(ruta));
    }
}
