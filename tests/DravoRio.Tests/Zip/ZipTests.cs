/*
 * Tests the zip writer, reader and repair through ArchiveManager and ZipReparacion. Results are
 * cross-checked with 7zz, the Debian zip tool and unzip. Each test-class instance owns a
 * CarpetaTemporal, which Dispose removes, and the helpers reopen the provider on every call, so
 * each step reads the file as it is on disk at that moment. The tests cover methods and levels,
 * AES encryption, split volumes, comments, in-place edits, rebuilding without a central directory,
 * CRC damage, and entry paths that leave the destination.
 */
using DravoRio.Core;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Formats.Zip;
using DravoRio.Core.Options;
using DravoRio.Tests.Core;

namespace DravoRio.Tests.Zip;

public sealed class ZipTests : IDisposable
{
    private readonly CarpetaTemporal _tmp = new();
    private readonly ArchiveManager _gestor = new();

    public void Dispose() => _tmp.Dispose();

    /// <summary>Una carpeta "datos" con texto repetido, una subcarpeta y un fichero vacio.</summary>
    private string Datos()
    {
        // 5000 copies of the 9-character "hola zip " make 45,000 highly repetitive bytes; this is
        // why compressed archives stay under 10,000 bytes.
        _tmp.Escribir("datos/a.txt", string.Concat(Enumerable.Repeat("hola zip ", 5000)));
        _tmp.Escribir("datos/sub/b.txt", "segundo");
        // The empty file checks that zero-length entries survive creation and extraction.
        _tmp.Escribir("datos/vacio.txt", "");
        return _tmp.En("datos");
    }

    private Task<AddResult> Crear(string zip, ArchiveOptions opciones, params string[] origenes)
        => _gestor.AbrirParaEscribir(zip).AgregarAsync(zip, origenes, opciones);

    private static async Task<List<string>> Nombres(string zip) => [.. (await ArchivosDePrueba.Listar(zip)).Select(e => e.Ruta)];

    private Task<TestResult> Probar(string zip, string? contrasena = null)
        => _gestor.AbrirParaLeer(zip).Proveedor.ProbarAsync(zip, new ArchiveOptions { Contrasena = contrasena });

    private Task<ExtractResult> Extraer(string zip, string destino, string? contrasena = null)
        => _gestor.AbrirParaLeer(zip).Proveedor.ExtraerAsync(zip, destino, new ExtractOptions { Contrasena = contrasena });

    private string Ejecutar(string programa, params string[] argumentos) => ArchivosDePrueba.Ejecutar(_tmp.Ruta, programa, argumentos);

    [Theory]
    [InlineData(CompressionMethod.Almacenar, DravonixCompressionLevel.Normal)]
    [InlineData(CompressionMethod.Deflate, DravonixCompressionLevel.Almacenar)]
    [InlineData(CompressionMethod.Deflate, DravonixCompressionLevel.Maximo)]
    [InlineData(CompressionMethod.Bzip2, DravonixCompressionLevel.Normal)]
    [InlineData(CompressionMethod.Lzma, DravonixCompressionLevel.Maximo)]
    public async Task Cada_metodo_y_nivel_lo_extraen_7z_y_el_propio_lector(CompressionMethod metodo, DravonixCompressionLevel nivel)
    {
        var zip = _tmp.En("m.zip");
        await Crear(zip, new ArchiveOptions { Metodo = metodo, Nivel = nivel }, Datos());

        Ejecutar("7zz", "x", "-y", "-o" + _tmp.En("por7z"), zip);
        Assert.Equal(File.ReadAllText(_tmp.En("datos/a.txt")), File.ReadAllText(_tmp.En("por7z/datos/a.txt")));
        Assert.True((await Probar(zip)).TodoCorrecto);
        await Extraer(zip, _tmp.En("propio"));
        Assert.Equal("segundo", File.ReadAllText(_tmp.En("propio/datos/sub/b.txt")));
        Assert.True(File.Exists(_tmp.En("propio/datos/vacio.txt")));
        // The size check applies only when real compression was asked for; storing keeps the full
        // 45,000 bytes.
        if (metodo != CompressionMethod.Almacenar && nivel != DravonixCompressionLevel.Almacenar)
            Assert.True(new FileInfo(zip).Length < 10000);
    }

    [Fact]
    public async Task Lee_un_zip_hecho_por_el_zip_de_Debian()
    {
        Datos();
        var zip = _tmp.En("debian.zip");
        Ejecutar("zip", "-r", "-q", zip, "datos");

        Assert.Contains("datos/sub/b.txt", await Nombres(zip));
        // Only the three files count here, not the two folders.
        Assert.Equal(3, (await _gestor.AbrirParaLeer(zip).Proveedor.ObtenerInformacionAsync(zip, new ArchiveOptions())).TotalArchivos);
        Assert.True((await Probar(zip)).TodoCorrecto);
        await Extraer(zip, _tmp.En("x"));
        Assert.Equal("segundo", File.ReadAllText(_tmp.En("x/datos/sub/b.txt")));
    }

    [Fact]
    public async Task Con_contrasena_cifra_con_AES256_que_7z_descifra_y_la_contrasena_mala_falla()
    {
        var zip = _tmp.En("c.zip");
        await Crear(zip, new ArchiveOptions { Contrasena = "secreto" }, Datos());

        Assert.Contains("AES-256", Ejecutar("7zz", "l", "-slt", zip));
        // Each entry marked as encrypted must be reported as AES over Deflate; any entry not
        // marked that way must be stored.
        await foreach (var e in _gestor.AbrirParaLeer(zip).Proveedor.ListarAsync(zip, new ArchiveOptions()))
            Assert.Equal(e.Cifrado ? "AES-256 Deflate" : "Store", e.MetodoTexto);
        // The reader cannot decrypt LZMA or BZip2 under AES, so the writer refuses them.
        await Assert.ThrowsAsync<UnsupportedFormatException>(() =>
            Crear(_tmp.En("l.zip"), new ArchiveOptions { Contrasena = "secreto", Metodo = CompressionMethod.Lzma }, _tmp.En("datos")));
        Ejecutar("7zz", "x", "-y", "-psecreto", "-o" + _tmp.En("por7z"), zip);
        Assert.Equal("segundo", File.ReadAllText(_tmp.En("por7z/datos/sub/b.txt")));

        // A wrong password makes extraction throw instead of reporting per-entry incidents.
        await Assert.ThrowsAsync<WrongPasswordException>(() => Extraer(zip, _tmp.En("mala"), "otra"));
        var bien = await Extraer(zip, _tmp.En("bien"), "secreto");
        Assert.False(bien.HuboErrores);
        Assert.Equal("segundo", File.ReadAllText(_tmp.En("bien/datos/sub/b.txt")));
    }

    [Fact]
    public async Task Los_volumenes_se_parten_y_se_leen_de_vuelta()
    {
        // With seed 7 the data is fixed but incompressible, so 250,000 bytes cannot fit in two
        // 102,400-byte volumes and a third one (.003) must exist.
        var aleatorio = new byte[250_000];
        new Random(7).NextBytes(aleatorio);
        Directory.CreateDirectory(_tmp.En("v"));
        File.WriteAllBytes(_tmp.En("v/ruido.bin"), aleatorio);
        var zip = _tmp.En("vol.zip");

        await Crear(zip, new ArchiveOptions { TamanoVolumen = 100 * 1024 }, _tmp.En("v"));

        // Once split, no file is written under the plain .zip name.
        Assert.False(File.Exists(zip));
        Assert.True(File.Exists(zip + ".003"));
        // Every volume but the last is filled to exactly the requested size.
        Assert.Equal(100 * 1024, new FileInfo(zip + ".001").Length);
        Assert.Contains("v/ruido.bin", await Nombres(zip));
        // Both the base name and the first volume's name must open the whole set.
        await Extraer(zip + ".001", _tmp.En("x"));
        Assert.Equal(aleatorio, File.ReadAllBytes(_tmp.En("x/v/ruido.bin")));
    }

    [Fact]
    public async Task El_comentario_se_pone_se_lee_y_se_quita()
    {
        var zip = _tmp.En("k.zip");
        await Crear(zip, new ArchiveOptions(), Datos());
        var proveedor = _gestor.AbrirParaLeer(zip).Proveedor;

        await proveedor.EstablecerComentarioAsync(zip, "hola, comentario", ArchiveOptions.Predeterminadas);
        Assert.Equal("hola, comentario", (await proveedor.ObtenerInformacionAsync(zip, new ArchiveOptions())).Comentario);
        Assert.Contains("hola, comentario", Ejecutar("unzip", "-z", zip));

        await proveedor.EstablecerComentarioAsync(zip, null, ArchiveOptions.Predeterminadas);
        Assert.Null((await proveedor.ObtenerInformacionAsync(zip, new ArchiveOptions())).Comentario);
        // All five entries (datos, a.txt, sub, sub/b.txt, vacio.txt) survive adding and removing
        // the comment.
        Assert.Equal(5, (await Nombres(zip)).Count);
    }

    [Fact]
    public async Task Actualizar_eliminar_y_renombrar_editan_en_su_sitio()
    {
        var zip = _tmp.En("e.zip");
        var datos = Datos();
        await Crear(zip, new ArchiveOptions { Contrasena = "clave" }, datos);
        var proveedor = _gestor.AbrirParaLeer(zip).Proveedor;

        File.WriteAllText(_tmp.En("datos/sub/b.txt"), "cambiado");
        // Moving the timestamp five minutes ahead makes the changed file clearly newer than its
        // stored copy.
        File.SetLastWriteTime(_tmp.En("datos/sub/b.txt"), DateTime.Now.AddMinutes(5));
        _tmp.Escribir("datos/nuevo.txt", "nuevo");
        var u = await proveedor.ActualizarAsync(zip, [datos],
            new ArchiveOptions { ModoDeActualizacion = UpdateMode.Actualizar });
        // The writer reports one added entry (nuevo.txt) and three updated entries.
        Assert.Equal((1, 3), (u.EntradasAgregadas, u.EntradasActualizadas));

        var d = await proveedor.EliminarAsync(zip, ["datos/vacio.txt"], new ArchiveOptions());
        Assert.Equal(1, d.EntradasActualizadas);
        var rn = await proveedor.RenombrarAsync(zip, "datos/sub", "datos/otra", new ArchiveOptions());
        // The two entries renamed are the sub folder and b.txt.
        Assert.Equal(2, rn.EntradasActualizadas);

        var nombres = await Nombres(zip);
        Assert.Contains("datos/otra/b.txt", nombres);
        Assert.Contains("datos/nuevo.txt", nombres);
        Assert.DoesNotContain("datos/vacio.txt", nombres);
        Ejecutar("7zz", "t", "-pclave", zip);
        await Extraer(zip, _tmp.En("x"), "clave");
        Assert.Equal("cambiado", File.ReadAllText(_tmp.En("x/datos/otra/b.txt")));
        // Kept entries are copied still encrypted, without recompressing them.
        await Assert.ThrowsAsync<WrongPasswordException>(() => Extraer(zip, _tmp.En("y"), "mala"));
    }

    [Fact]
    public async Task Reconstruye_un_zip_sin_directorio_central()
    {
        var zip = _tmp.En("roto.zip");
        await Crear(zip, new ArchiveOptions(), Datos());
        var bytes = File.ReadAllBytes(zip);
        // With no archive comment, the end record finishes with the 4-byte central directory
        // offset and a 2-byte comment length, so the offset sits 6 bytes from the end.
        var inicioDelDirectorio = BitConverter.ToInt32(bytes, bytes.Length - 6);
        // Cutting 30 bytes past the directory start leaves less than one 46-byte central header
        // and no end record, so only the local headers remain usable.
        File.WriteAllBytes(zip, bytes[..(inicioDelDirectorio + 30)]);

        var destino = _tmp.En("roto.reparado.zip");
        var r = await ZipReparacion.ReconstruirAsync(zip, destino);

        Assert.Equal((5, 0), (r.Recuperadas, r.Descartadas));
        // 45,000 bytes of a.txt, plus 7 of "segundo", plus 0 of vacio.txt.
        Assert.Equal(45007, r.BytesRecuperados);
        // Rebuilding writes to the destination and leaves the damaged source as it was.
        Assert.Equal(inicioDelDirectorio + 30, new FileInfo(zip).Length);
        Assert.True((await Probar(destino)).TodoCorrecto);
        Ejecutar("unzip", "-t", destino);
    }

    [Fact]
    public async Task Un_dato_danado_da_error_de_CRC_al_probar_y_extraer_y_la_reparacion_lo_descarta()
    {
        var zip = _tmp.En("crc.zip");
        // Storing without compression puts the text bytes as they are in the file, so the search
        // below finds them.
        await Crear(zip, new ArchiveOptions { Metodo = CompressionMethod.Almacenar }, Datos());
        var bytes = File.ReadAllBytes(zip);
        // File names contain no "hola zip", so the first match lies inside a.txt's data.
        var i = bytes.AsSpan().IndexOf("hola zip"u8);
        bytes[i] ^= 0xFF;
        File.WriteAllBytes(zip, bytes);

        var prueba = await Probar(zip);
        Assert.Equal(1, prueba.EntradasConError);
        Assert.Contains(prueba.Incidencias, x => x.Entrada == "datos/a.txt" && x.Gravedad == IssueSeverity.Error);
        var extraccion = await Extraer(zip, _tmp.En("crc"));
        Assert.True(extraccion.HuboErrores);
        // A file that fails its CRC check must not be left at the destination.
        Assert.False(File.Exists(_tmp.En("crc", "datos", "a.txt")));

        var r = await ZipReparacion.ReconstruirAsync(zip, _tmp.En("crc.reparado.zip"));
        // The four intact entries are kept and the damaged a.txt is dropped.
        Assert.Equal((4, 1), (r.Recuperadas, r.Descartadas));
    }

    [Fact]
    public async Task Una_ruta_que_sale_del_destino_no_se_extrae()
    {
        var zip = _tmp.En("slip.zip");
        // Built with System.IO.Compression because the entry name "../fuera.txt" points outside
        // any destination folder.
        using (var archivo = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
        {
            using (var s = new StreamWriter(archivo.CreateEntry("../fuera.txt").Open())) s.Write("malo");
            using (var s = new StreamWriter(archivo.CreateEntry("dentro.txt").Open())) s.Write("bueno");
        }

        var r = await Extraer(zip, _tmp.En("destino"));

        Assert.False(File.Exists(_tmp.En("fuera.txt")));
        Assert.True(File.Exists(_tmp.En("destino/dentro.txt")));
        // The skipped entry is recorded as an incident rather than silently ignored.
        Assert.Contains(r.Incidencias, x => x.Entrada == "../fuera.txt");
    }
}
