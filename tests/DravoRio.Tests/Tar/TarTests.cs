/*
 * Tests the tar provider through ArchiveManager on archives it writes itself (plain, gzip, bzip2,
 * zstd) and on archives written by the system tar. Each one is listed, tested, extracted and
 * compared byte for byte against the tree built by Datos. Each test works in its own
 * CarpetaTemporal, so no files are shared between tests. ActualizaEliminaYRenombraEnSuSitio chains
 * update, delete and rename on one archive, and each step's expected count depends on the steps
 * before it. Several tests use Ejecutar to run the system tar, gzip, xz and ln.
 */
using DravoRio.Core;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Options;
using static DravoRio.Tests.Core.ArchivosDePrueba;

namespace DravoRio.Tests.Tar;

public class TarTests
{
    /// <summary>
    /// At 230 characters, with a 120-character folder name, this path cannot fit in a plain ustar
    /// header even when split with the 155-byte prefix field, so writer and reader must both handle
    /// long names.
    /// </summary>
    private static readonly string NombreLargo =
        "carpeta-con-un-nombre-bastante-largo/" + new string('n', 120) + "/fichero-" + new string('x', 60) + ".txt";

    /// <summary>
    /// xUnit creates a new test-class instance for every test, so each test gets a fresh manager.
    /// </summary>
    private readonly ArchiveManager _gestor = new();

    /// <summary>Una carpeta "datos" con un binario, un texto, un nombre largo, un enlace y una carpeta vacía.</summary>
    private static string Datos(CarpetaTemporal tmp)
    {
        var datos = tmp.En("datos");
        Directory.CreateDirectory(Path.Combine(datos, "vacia"));
        // 200,000 non-repeating-looking bytes; every value is below 251, so the byte cast never
        // wraps (for example, i = 36 gives 252 % 251 = 1).
        File.WriteAllBytes(Path.Combine(datos, "bin.dat"), Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7 % 251)).ToArray());
        tmp.Escribir("datos/sub/nota.txt", "hola tar");
        tmp.Escribir(Path.Combine("datos", NombreLargo), "largo");
        // The link target is relative and points to its sibling, so after extraction it must
        // resolve inside the extracted "sub" folder too.
        File.CreateSymbolicLink(Path.Combine(datos, "sub", "enlace"), "nota.txt");
        return datos;
    }

    /// <summary>l, i, t y x a través del gestor; lo extraído es igual byte a byte al origen.</summary>
    private async Task LeerYComparar(string archivo, string origen, string destino)
    {
        // The second element of the tuple is not needed here.
        var (proveedor, _) = _gestor.AbrirParaLeer(archivo);
        var opciones = new ArchiveOptions();
        var entradas = await proveedor.ListarAsync(archivo, opciones).ToListAsync();
        Assert.Contains(entradas, e => e.Ruta == "datos/sub/enlace" && e.EsEnlaceSimbolico);
        Assert.Contains(entradas, e => e.Ruta == "datos/" + NombreLargo);

        var info = await proveedor.ObtenerInformacionAsync(archivo, opciones);
        // The expected total comes from the source tree itself, so the hard link added by
        // LeeLosTarDeDebian is counted there as well.
        Assert.Equal(Directory.EnumerateFiles(origen, "*", SearchOption.AllDirectories).Count(), info.TotalArchivos);

        var prueba = await proveedor.ProbarAsync(archivo, opciones);
        Assert.Equal(0, prueba.EntradasConError);
        Assert.True(prueba.EntradasCorrectas >= 3);

        var extraccion = await proveedor.ExtraerAsync(archivo, destino, new ExtractOptions());
        // On failure, the assertion message joins every incident so the cause is visible.
        Assert.False(extraccion.HuboErrores, string.Join("; ", extraccion.Incidencias.Select(i => i.Mensaje)));
        foreach (var fichero in Directory.EnumerateFiles(origen, "*", SearchOption.AllDirectories))
        {
            // Extracted paths gain a "datos" level because archive entries are rooted at the
            // source folder's name.
            var copia = Path.Combine(destino, "datos", Path.GetRelativePath(origen, fichero));
            // For regular files both sides are null; for the link both must be "nota.txt", which
            // shows it was restored as a link and not as a copy.
            Assert.Equal(new FileInfo(fichero).LinkTarget, new FileInfo(copia).LinkTarget);
            Assert.Equal(File.ReadAllBytes(fichero), File.ReadAllBytes(copia));
        }
        // The empty folder holds no file, so only an explicit directory entry can recreate it.
        Assert.True(Directory.Exists(Path.Combine(destino, "datos", "vacia")));
    }

    [Theory]
    [InlineData("x.tar")]
    [InlineData("x.tar.gz")]
    [InlineData("x.tar.bz2")]
    [InlineData("x.tar.zst")]
    public async Task CreaYLeeSuPropioTar(string nombre)
    {
        using var tmp = new CarpetaTemporal();
        var origen = Datos(tmp);
        var archivo = tmp.En(nombre);
        var resultado = await _gestor.AbrirParaEscribir(archivo).AgregarAsync(archivo, [origen], new ArchiveOptions());
        // The nine entries are: datos, vacia, bin.dat, sub, sub/nota.txt, sub/enlace, and the long
        // path's two folders plus its file.
        Assert.Equal(9, resultado.EntradasAgregadas);
        // The reported byte count must match the final size on disk, including any compression.
        Assert.Equal(new FileInfo(archivo).Length, resultado.BytesEscritos);

        await LeerYComparar(archivo, origen, tmp.En("salida"));
        // Debian's tar reads it too.
        Ejecutar(tmp.Ruta, "tar", "-tf", archivo);
    }

    /// <summary>
    /// xz is covered here for reading even though writing tar.xz is refused (see
    /// CrearTarXzFallaConElMensajeDelCore).
    /// </summary>
    [Theory]
    [InlineData("d.tar", "-cf")]
    [InlineData("d.tar.gz", "-czf")]
    [InlineData("d.tar.bz2", "-cjf")]
    [InlineData("d.tar.xz", "-cJf")]
    [InlineData("d.tar.zst", "--zstd -cf")]
    public async Task LeeLosTarDeDebian(string nombre, string modo)
    {
        using var tmp = new CarpetaTemporal();
        var origen = Datos(tmp);
        // The hard link makes tar store duro.dat as a link entry pointing at bin.dat, so the
        // reader must rebuild its contents from the earlier entry.
        Ejecutar(origen, "ln", "bin.dat", "duro.dat");
        // Splitting the mode turns "--zstd -cf" into two arguments. Running in tmp.Ruta makes
        // every entry start with "datos/".
        Ejecutar(tmp.Ruta, "tar", [.. modo.Split(' '), nombre, "datos"]);

        await LeerYComparar(tmp.En(nombre), origen, tmp.En("salida"));
    }

    [Theory]
    [InlineData("gzip")]
    [InlineData("xz")]
    public async Task LeeUnFicheroComprimidoSuelto(string compresor)
    {
        using var tmp = new CarpetaTemporal();
        // 5000 lines of 17 characters each: 85,000 bytes of input.
        var texto = tmp.Escribir("informe.txt", string.Concat(Enumerable.Repeat("linea de informe\n", 5000)));
        // -k keeps the original file so the extracted copy can be compared against it.
        Ejecutar(tmp.Ruta, compresor, "-k", texto);
        var archivo = texto + (compresor == "gzip" ? ".gz" : ".xz");

        var (proveedor, _) = _gestor.AbrirParaLeer(archivo);
        // A lone compressed file is seen as one entry named after the file without its compression
        // suffix.
        var entrada = Assert.Single(await proveedor.ListarAsync(archivo, new ArchiveOptions()).ToListAsync());
        Assert.Equal("informe.txt", entrada.Ruta);
        Assert.Equal(0, (await proveedor.ProbarAsync(archivo, new ArchiveOptions())).EntradasConError);
        var destino = tmp.En("salida");
        await proveedor.ExtraerAsync(archivo, destino, new ExtractOptions());
        Assert.Equal(File.ReadAllBytes(texto), File.ReadAllBytes(Path.Combine(destino, "informe.txt")));
    }

    [Theory]
    [InlineData("e.tar")]
    [InlineData("e.tar.gz")]
    public async Task ActualizaEliminaYRenombraEnSuSitio(string nombre)
    {
        using var tmp = new CarpetaTemporal();
        var origen = Datos(tmp);
        var archivo = tmp.En(nombre);
        var proveedor = _gestor.AbrirParaEscribir(archivo);
        var opciones = new ArchiveOptions();
        await proveedor.AgregarAsync(archivo, [origen], opciones);

        // u: only the changed file is written again, and a new one is added.
        File.WriteAllText(Path.Combine(origen, "sub", "nota.txt"), "cambiada");
        // Moving the timestamp five minutes ahead makes the file clearly newer than the stored
        // copy, whatever the timestamp resolution.
        File.SetLastWriteTimeUtc(Path.Combine(origen, "sub", "nota.txt"), DateTime.UtcNow.AddMinutes(5));
        tmp.Escribir("datos/nueva.txt", "nueva");
        var u = await proveedor.ActualizarAsync(archivo, [origen],
            opciones with { ModoDeActualizacion = UpdateMode.Actualizar });
        Assert.Equal(1, u.EntradasAgregadas);

        // d: deleting a folder takes what hangs from it.
        var d = await proveedor.EliminarAsync(archivo, ["datos/carpeta-con-un-nombre-bastante-largo"], opciones);
        Assert.Equal(3, d.EntradasActualizadas);

        // rn: a folder carries its contents along.
        var rn = await proveedor.RenombrarAsync(archivo, "datos/sub", "datos/otra", opciones);
        Assert.Equal(3, rn.EntradasActualizadas);

        var leido = _gestor.AbrirParaLeer(archivo).Proveedor;
        var rutas = await leido.ListarAsync(archivo, opciones).Select(e => e.Ruta).Order(StringComparer.Ordinal).ToListAsync();
        // Ordinal sorting gives a fixed order to compare against. Folder paths are listed without
        // a trailing slash.
        Assert.Equal(["datos", "datos/bin.dat", "datos/nueva.txt", "datos/otra", "datos/otra/enlace", "datos/otra/nota.txt", "datos/vacia"],
            rutas);
        var destino = tmp.En("salida");
        await leido.ExtraerAsync(archivo, destino, new ExtractOptions());
        Assert.Equal("cambiada", File.ReadAllText(Path.Combine(destino, "datos", "otra", "nota.txt")));
        // In-place edits must leave no temporary file behind in the working folder.
        Assert.Empty(Directory.GetFiles(tmp.Ruta, "*.tmp"));
    }

    [Fact]
    public void CrearTarXzFallaConElMensajeDelCore()
    {
        using var tmp = new CarpetaTemporal();
        // Writing tar.xz must not be offered, while tar.zst must be.
        Assert.DoesNotContain(".tar.xz", _gestor.ExtensionesDeEscritura());
        Assert.Contains(".tar.zst", _gestor.ExtensionesDeEscritura());
        var error = Assert.Throws<UnsupportedFormatException>(() => _gestor.AbrirParaEscribir(tmp.En("x.tar.xz")));
        Assert.Contains("no sabe crear archivos 'tar.xz'", error.Message);
    }

    [Fact]
    public async Task UnTarGzDanadoSeInformaComoDano()
    {
        using var tmp = new CarpetaTemporal();
        var origen = Datos(tmp);
        var archivo = tmp.En("roto.tar.gz");
        Ejecutar(tmp.Ruta, "tar", "-czf", archivo, "datos");
        var bytes = File.ReadAllBytes(archivo);
        // Flipping bits in the middle corrupts the gzip stream inside the archive, not just its
        // header or trailer.
        bytes[bytes.Length / 2] ^= 0x5A;
        File.WriteAllBytes(archivo, bytes);

        var (proveedor, _) = _gestor.AbrirParaLeer(archivo);
        var prueba = await proveedor.ProbarAsync(archivo, new ArchiveOptions());
        // Damage must be reported as errors on entries rather than as a thrown exception.
        Assert.True(prueba.EntradasConError > 0);
        Assert.Contains(prueba.Incidencias, i => i.Gravedad == IssueSeverity.Error);
        var extraccion = await proveedor.ExtraerAsync(archivo, tmp.En("salida"), new ExtractOptions());
        Assert.True(extraccion.HuboErrores);
    }
}
