using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Options;

namespace DravoRio.Core.Benchmark;

/// <summary>Qué mide el banco de pruebas.</summary>
public sealed record OpcionesDelBanco
{
    /// <summary>Megabytes (MiB) de datos generados.</summary>
    public int Megabytes { get; init; } = 32;

    /// <summary>Hilos de compresión; <c>null</c>, los del equipo.</summary>
    public int? Hilos { get; init; }

    /// <summary>Fichero o carpeta real que se usa en vez de los datos generados.</summary>
    public string? DatosReales { get; init; }

    /// <summary>Extensiones de los formatos que se prueban, con punto y en minúsculas.</summary>
    public IReadOnlyList<string> Formatos { get; init; } = [".zip", ".7z", ".tar.gz"];

    /// <summary>Niveles que se prueban en cada formato.</summary>
    public IReadOnlyList<DravonixCompressionLevel> Niveles { get; init; } =
        [DravonixCompressionLevel.Rapido, DravonixCompressionLevel.Normal, DravonixCompressionLevel.Maximo];
}

/// <summary>Una medida del banco: un formato a un nivel.</summary>
public sealed class MedidaDelBanco
{
    /// <summary>Extensión del formato.</summary>
    public required string Formato { get; init; }

    /// <summary>Métodos de compresión que quedaron en el archivo.</summary>
    public required string Metodo { get; init; }

    /// <summary>Nivel pedido.</summary>
    public DravonixCompressionLevel Nivel { get; init; }

    /// <summary>Bytes de los datos de prueba.</summary>
    public long BytesOriginales { get; init; }

    /// <summary>Tamaño del archivo creado.</summary>
    public long BytesComprimidos { get; init; }

    /// <summary>Ahorro en porcentaje: (1 − comprimido/original) × 100.</summary>
    public double Ratio => BytesOriginales <= 0 ? 0 : (1 - (double)BytesComprimidos / BytesOriginales) * 100;

    /// <summary>Velocidad de compresión en MB/s de datos originales.</summary>
    public double CompresionMbps => Mbps(TiempoComprimiendo);

    /// <summary>Velocidad de extracción en MB/s de datos originales.</summary>
    public double ExtraccionMbps => Mbps(TiempoExtrayendo);

    /// <summary>Tiempo de compresión.</summary>
    public TimeSpan TiempoComprimiendo { get; init; }

    /// <summary>Tiempo de extracción.</summary>
    public TimeSpan TiempoExtrayendo { get; init; }

    private double Mbps(TimeSpan tiempo) => tiempo <= TimeSpan.Zero ? 0 : BytesOriginales / 1048576.0 / tiempo.TotalSeconds;
}

/// <summary>
/// Banco de pruebas: comprime y extrae los mismos datos con cada formato y nivel, a través de los
/// proveedores reales y en una carpeta temporal, y mide tiempos y tamaños.
/// </summary>
public static class Banco
{
    /// <summary>Una medida por formato y nivel, en cuanto está hecha.</summary>
    public static async IAsyncEnumerable<MedidaDelBanco> EjecutarAsync(OpcionesDelBanco opciones, [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(opciones);
        var gestor = new ArchiveManager();
        var temporal = Directory.CreateTempSubdirectory("dravorio-banco-").FullName;
        try
        {
            string datos;
            if (!string.IsNullOrEmpty(opciones.DatosReales))
            {
                datos = Path.GetFullPath(opciones.DatosReales);
            }
            else
            {
                datos = Path.Combine(temporal, "datos");
                await GenerarAsync(datos, (long)opciones.Megabytes * 1048576, ct).ConfigureAwait(false);
            }
            var bytes = File.Exists(datos)
                ? new FileInfo(datos).Length
                : new DirectoryInfo(datos).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

            foreach (var formato in opciones.Formatos)
            {
                foreach (var nivel in opciones.Niveles)
                {
                    var archivo = Path.Combine(temporal, "banco" + formato);
                    var extraccion = Path.Combine(temporal, "extraido");
                    var escritor = gestor.AbrirParaEscribir(archivo);
                    var reloj = Stopwatch.StartNew();
                    await escritor.AgregarAsync(archivo, [datos], new ArchiveOptions { Nivel = nivel, Hilos = opciones.Hilos, IncluirOcultos = true }, null, ct).ConfigureAwait(false);
                    var comprimiendo = reloj.Elapsed;

                    var (lector, _) = gestor.AbrirParaLeer(archivo);
                    reloj.Restart();
                    await lector.ExtraerAsync(archivo, extraccion, new ExtractOptions { PoliticaDeSobrescritura = OverwritePolicy.Sobrescribir }, null, ct).ConfigureAwait(false);
                    var extrayendo = reloj.Elapsed;

                    var info = await lector.ObtenerInformacionAsync(archivo, ArchiveOptions.Predeterminadas, ct).ConfigureAwait(false);
                    var medida = new MedidaDelBanco
                    {
                        Formato = formato,
                        Metodo = string.Join(", ", info.Metodos),
                        Nivel = nivel,
                        BytesOriginales = bytes,
                        BytesComprimidos = new FileInfo(archivo).Length,
                        TiempoComprimiendo = comprimiendo,
                        TiempoExtrayendo = extrayendo,
                    };
                    File.Delete(archivo);
                    Directory.Delete(extraccion, recursive: true);
                    yield return medida;
                }
            }
        }
        finally
        {
            Directory.Delete(temporal, recursive: true);
        }
    }

    /// <summary>
    /// Escribe cuatro ficheros que se reparten <paramref name="total"/> bytes: prosa, algo parecido a
    /// codigo de programa, datos ya comprimidos (aleatorios) y un registro, todo con una semilla fija.
    /// </summary>
    private static async Task GenerarAsync(string carpeta, long total, CancellationToken ct)
    {
        Directory.CreateDirectory(carpeta);
        var azar = new Random(20240601);
        string[] palabras = ["archivo", "datos", "comprimir", "el", "la", "de", "que", "un", "para", "con", "rio", "agua", "puente", "ciudad", "tiempo", "mucho", "nunca", "siempre"];
        string[] codigo = ["mov", "push", "pop", "call", "ret", "jmp", "cmp", "add", "sub", "xor", "lea"];
        string[] niveles = ["INFO", "WARN", "DEBUG", "ERROR"];
        var cuarto = total / 4;

        await EscribirAsync("texto.txt", cuarto, sb =>
        {
            for (var i = 0; i < 12; i++) sb.Append(palabras[azar.Next(palabras.Length)]).Append(' ');
            sb.Append(".\n");
        }).ConfigureAwait(false);
        await EscribirAsync("programa.bin", cuarto, sb =>
            sb.Append(codigo[azar.Next(codigo.Length)]).Append((char)azar.Next(32, 48)).Append((char)azar.Next(0, 16)).Append((char)0).Append((char)azar.Next(256))).ConfigureAwait(false);
        var aleatorio = new byte[cuarto];
        azar.NextBytes(aleatorio);
        await File.WriteAllBytesAsync(Path.Combine(carpeta, "comprimido.bin"), aleatorio, ct).ConfigureAwait(false);
        var instante = new DateTime(2024, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        await EscribirAsync("registro.log", total - 3 * cuarto, sb =>
        {
            instante = instante.AddMilliseconds(azar.Next(1, 5000));
            sb.Append(instante.ToString("O")).Append(' ').Append(niveles[azar.Next(niveles.Length)])
              .Append(" peticion ").Append(azar.Next(1000, 9999)).Append(" desde 10.0.").Append(azar.Next(256)).Append('.').Append(azar.Next(256))
              .Append(" en ").Append(azar.Next(1, 900)).Append(" ms\n");
        }).ConfigureAwait(false);

        async Task EscribirAsync(string nombre, long tamano, Action<StringBuilder> trozo)
        {
            var sb = new StringBuilder();
            var contenido = new byte[tamano];
            var lleno = 0;
            while (lleno < tamano)
            {
                sb.Clear();
                trozo(sb);
                var texto = sb.ToString();
                lleno += Encoding.Latin1.GetBytes(texto.AsSpan(0, (int)Math.Min(tamano - lleno, texto.Length)), contenido.AsSpan(lleno));
            }
            await File.WriteAllBytesAsync(Path.Combine(carpeta, nombre), contenido, ct).ConfigureAwait(false);
        }
    }
}
