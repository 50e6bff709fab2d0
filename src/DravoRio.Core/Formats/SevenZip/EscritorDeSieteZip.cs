using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using DravoRio.Core.Abstractions;
using DravoRio.Core.IO;
using DravoRio.Core.Progress;

namespace DravoRio.Core.Formats.SevenZip;

/// <summary>Una entrada que el escritor lleva al 7z: una carpeta, un fichero vacio o un fichero con sus datos en disco.</summary>
internal sealed record ElementoDeSieteZip(
    string Nombre,
    bool EsDirectorio,
    string? RutaFisica,
    long Tamano,
    DateTimeOffset? Modificacion,
    uint Atributos)
{
    /// <summary>Lleva datos que comprimir; las carpetas y los ficheros vacios van sin flujo.</summary>
    public bool TieneDatos => !EsDirectorio && Tamano > 0;
}

/// <summary>
/// Escribe un 7z entero segun 7zFormat.txt: la cabecera de firma, los flujos empaquetados y una
/// cabecera sin codificar con la informacion de empaquetado, las carpetas, los subflujos y los ficheros.
/// </summary>
internal static class EscritorDeSieteZip
{
    private const int TamanoBuffer = 128 * 1024;

    /// <summary>Una carpeta del 7z: sus miembros y lo que de ellos quedo escrito.</summary>
    private sealed class Bloque(IReadOnlyList<ElementoDeSieteZip> miembros)
    {
        public IReadOnlyList<ElementoDeSieteZip> Miembros { get; } = miembros;
        public List<(ElementoDeSieteZip Elemento, long Tamano, uint Crc)> Escritos { get; } = [];
        public long Empaquetado { get; set; }
    }

    /// <summary>
    /// Escribe <paramref name="elementos"/> en <paramref name="destino"/>, que tiene que admitir Seek y estar vacio.
    /// Sin <paramref name="solido"/> cada fichero va en su carpeta y, con mas de un hilo, las carpetas se comprimen a la vez.
    /// </summary>
    public static async Task<ResultadoDeSieteZip> EscribirAsync(
        Stream destino,
        IReadOnlyList<ElementoDeSieteZip> elementos,
        CoderDeSieteZip coder,
        bool solido,
        int hilos,
        string? comentario,
        IProgress<ArchiveProgress>? progreso,
        CancellationToken ct)
    {
        var inicio = destino.Position;
        // The signature header is filled in last, once the header it points to is known.
        destino.Write(new byte[SieteZipConstantes.TamanoCabeceraDeFirma]);

        var conDatos = elementos.Where(e => e.TieneDatos).ToList();
        Bloque[] bloques = solido
            ? conDatos.Count > 0 ? [new Bloque(conDatos)] : []
            : [.. conDatos.Select(e => new Bloque([e]))];

        var incidencias = new ConcurrentQueue<ArchiveIssue>();
        var avance = new Avance(progreso, elementos.Count, conDatos.Sum(e => e.Tamano));

        if (hilos > 1 && bloques.Length > 1)
        {
            // Each folder is compressed into its own temporary file and the files are appended in order.
            var temporales = new Stream?[bloques.Length];
            try
            {
                await Parallel.ForEachAsync(
                    Enumerable.Range(0, bloques.Length),
                    new ParallelOptions { MaxDegreeOfParallelism = hilos, CancellationToken = ct },
                    (i, c) =>
                    {
                        temporales[i] = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite,
                            FileShare.None, TamanoBuffer, FileOptions.DeleteOnClose);
                        Comprimir(bloques[i], coder, temporales[i]!, incidencias, avance, c);
                        return ValueTask.CompletedTask;
                    }).ConfigureAwait(false);

                foreach (var temporal in temporales)
                {
                    temporal!.Position = 0;
                    await temporal.CopyToAsync(destino, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                foreach (var temporal in temporales)
                {
                    temporal?.Dispose();
                }
            }
        }
        else
        {
            foreach (var bloque in bloques)
            {
                Comprimir(bloque, coder, destino, incidencias, avance, ct);
            }
        }

        // A folder whose members could not be opened wrote nothing and is left out.
        var usados = bloques.Where(b => b.Escritos.Count > 0).ToList();
        var escritos = usados.SelectMany(b => b.Escritos).Select(e => e.Elemento).ToHashSet(ReferenceEqualityComparer.Instance);
        // Entries without a stream go first: readers tie one that falls between two members of a
        // folder to that folder.
        var archivos = elementos.Where(e => !e.TieneDatos).Concat(elementos.Where(escritos.Contains)).ToList();

        avance.Finalizar();
        var cabecera = ArmarCabecera(usados, archivos, coder, comentario);
        var desplazamiento = destino.Position - inicio - SieteZipConstantes.TamanoCabeceraDeFirma;
        await destino.WriteAsync(cabecera, ct).ConfigureAwait(false);
        var final = destino.Position;

        var firma = new byte[SieteZipConstantes.TamanoCabeceraDeFirma];
        SieteZipConstantes.Firma.CopyTo(firma);
        firma[6] = SieteZipConstantes.VersionMayor;
        firma[7] = SieteZipConstantes.VersionMenor;
        // An archive with nothing to describe keeps a zero header size, as an empty 7z does.
        if (cabecera.Length > 0)
        {
            BinaryPrimitives.WriteInt64LittleEndian(firma.AsSpan(12), desplazamiento);
            BinaryPrimitives.WriteInt64LittleEndian(firma.AsSpan(20), cabecera.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(firma.AsSpan(28), Crc32.Calcular(cabecera));
        }
        BinaryPrimitives.WriteUInt32LittleEndian(firma.AsSpan(8),
            Crc32.Calcular(firma.AsSpan(12, SieteZipConstantes.BytesCubiertosPorElCrc)));
        destino.Position = inicio;
        await destino.WriteAsync(firma, ct).ConfigureAwait(false);
        destino.Position = final;
        await destino.FlushAsync(ct).ConfigureAwait(false);

        return new ResultadoDeSieteZip
        {
            Entradas = archivos.Count,
            Bloques = usados.Count,
            BytesLeidos = usados.Sum(b => b.Escritos.Sum(e => e.Tamano)),
            BytesEscritos = final - inicio,
            Incidencias = [.. incidencias],
        };
    }

    /// <summary>
    /// Comprime los miembros de una carpeta en un solo flujo. El codificador se monta con el primer
    /// miembro que se deja abrir, asi que una carpeta sin ninguno no escribe nada.
    /// </summary>
    private static void Comprimir(Bloque bloque, CoderDeSieteZip coder, Stream salida,
        ConcurrentQueue<ArchiveIssue> incidencias, Avance avance, CancellationToken ct)
    {
        var contador = new FlujoProtegido(salida);
        Stream? codificador = null;
        var buffer = new byte[TamanoBuffer];
        try
        {
            foreach (var miembro in bloque.Miembros)
            {
                ct.ThrowIfCancellationRequested();
                FileStream origen;
                try
                {
                    origen = new FileStream(miembro.RutaFisica!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, TamanoBuffer);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    incidencias.Enqueue(new ArchiveIssue(IssueSeverity.Error, miembro.Nombre, "No se pudo leer: " + ex.Message));
                    continue;
                }

                codificador ??= coder.Envolver(contador);
                avance.Empezar(miembro);
                Crc32 crc = default;
                crc.Reiniciar();
                long leidos = 0;
                using (origen)
                {
                    try
                    {
                        int n;
                        while ((n = origen.Read(buffer)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            crc.Agregar(buffer.AsSpan(0, n));
                            codificador.Write(buffer, 0, n);
                            leidos += n;
                            avance.Sumar(n);
                        }
                    }
                    catch (IOException ex)
                    {
                        // What was read stays in the stream, so the entry keeps exactly those bytes.
                        incidencias.Enqueue(new ArchiveIssue(IssueSeverity.Error, miembro.Nombre,
                            $"Lectura interrumpida tras {leidos} bytes: {ex.Message}"));
                    }
                }
                bloque.Escritos.Add((miembro, leidos, crc.Valor));
            }
        }
        finally
        {
            codificador?.Dispose();
        }
        bloque.Empaquetado = contador.BytesEscritos;
    }

    /// <summary>La cabecera sin codificar: propiedades del archivo, flujos principales e informacion de ficheros.</summary>
    private static byte[] ArmarCabecera(List<Bloque> usados, List<ElementoDeSieteZip> archivos, CoderDeSieteZip coder, string? comentario)
    {
        if (archivos.Count == 0 && string.IsNullOrEmpty(comentario))
        {
            return [];
        }

        var c = new Cabecera();
        c.Byte(SieteZipConstantes.IdCabecera);

        if (!string.IsNullOrEmpty(comentario))
        {
            c.Byte(SieteZipConstantes.IdPropiedadesDelArchivo);
            c.Propiedad(SieteZipConstantes.IdComentario, Encoding.Unicode.GetBytes(comentario + '\0'));
            c.Byte(SieteZipConstantes.IdFin);
        }

        if (usados.Count > 0)
        {
            c.Byte(SieteZipConstantes.IdFlujosPrincipales);

            c.Byte(SieteZipConstantes.IdInformacionDeEmpaquetado);
            c.Numero(0);
            c.Numero((ulong)usados.Count);
            c.Byte(SieteZipConstantes.IdTamano);
            usados.ForEach(b => c.Numero((ulong)b.Empaquetado));
            c.Byte(SieteZipConstantes.IdFin);

            c.Byte(SieteZipConstantes.IdInformacionDeDesempaquetado);
            c.Byte(SieteZipConstantes.IdCarpeta);
            c.Numero((ulong)usados.Count);
            c.Byte(0); // not external
            foreach (var _ in usados)
            {
                // One simple coder per folder: no bind pairs and a single packed stream.
                c.Numero(1);
                var conPropiedades = coder.Propiedades.Length > 0;
                c.Byte((byte)(coder.Id.Length | (conPropiedades ? SieteZipConstantes.BanderaConPropiedades : 0)));
                c.Bytes(coder.Id);
                if (conPropiedades)
                {
                    c.Numero((ulong)coder.Propiedades.Length);
                    c.Bytes(coder.Propiedades);
                }
            }
            c.Byte(SieteZipConstantes.IdTamanosDeSalidaDeCoders);
            usados.ForEach(b => c.Numero((ulong)b.Escritos.Sum(e => e.Tamano)));
            c.Byte(SieteZipConstantes.IdFin);

            c.Byte(SieteZipConstantes.IdSubflujos);
            if (usados.Any(b => b.Escritos.Count != 1))
            {
                c.Byte(SieteZipConstantes.IdNumeroDeSubflujos);
                usados.ForEach(b => c.Numero((ulong)b.Escritos.Count));
                c.Byte(SieteZipConstantes.IdTamano);
                // The last size of each folder is implied by the folder's unpack size.
                foreach (var bloque in usados)
                {
                    foreach (var escrito in bloque.Escritos.SkipLast(1))
                    {
                        c.Numero((ulong)escrito.Tamano);
                    }
                }
            }
            c.Byte(SieteZipConstantes.IdCrc);
            c.Byte(1); // all defined
            foreach (var escrito in usados.SelectMany(b => b.Escritos))
            {
                c.UInt32(escrito.Crc);
            }
            c.Byte(SieteZipConstantes.IdFin);

            c.Byte(SieteZipConstantes.IdFin);
        }

        if (archivos.Count > 0)
        {
            c.Byte(SieteZipConstantes.IdInformacionDeArchivos);
            c.Numero((ulong)archivos.Count);

            var sinFlujo = archivos.Select(a => !a.TieneDatos).ToList();
            if (sinFlujo.Contains(true))
            {
                c.Propiedad(SieteZipConstantes.IdSinFlujo, Bits(sinFlujo));
                var vacios = archivos.Where(a => !a.TieneDatos).Select(a => !a.EsDirectorio).ToList();
                if (vacios.Contains(true))
                {
                    c.Propiedad(SieteZipConstantes.IdArchivoVacio, Bits(vacios));
                }
            }

            var nombres = new MemoryStream();
            nombres.WriteByte(0); // not external
            foreach (var archivo in archivos)
            {
                nombres.Write(Encoding.Unicode.GetBytes(archivo.Nombre + '\0'));
            }
            c.Propiedad(SieteZipConstantes.IdNombre, nombres.ToArray());

            var definidas = archivos.Select(a => a.Modificacion.HasValue).ToList();
            if (definidas.Contains(true))
            {
                var fechas = new MemoryStream();
                var todas = !definidas.Contains(false);
                fechas.WriteByte(todas ? (byte)1 : (byte)0);
                if (!todas)
                {
                    fechas.Write(Bits(definidas));
                }
                fechas.WriteByte(0); // not external
                Span<byte> ocho = stackalloc byte[8];
                foreach (var archivo in archivos.Where(a => a.Modificacion.HasValue))
                {
                    BinaryPrimitives.WriteInt64LittleEndian(ocho, archivo.Modificacion!.Value.ToFileTime());
                    fechas.Write(ocho);
                }
                c.Propiedad(SieteZipConstantes.IdFechaModificacion, fechas.ToArray());
            }

            var atributos = new byte[2 + (4 * archivos.Count)];
            atributos[0] = 1; // all defined
            for (var i = 0; i < archivos.Count; i++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(atributos.AsSpan(2 + (4 * i)), archivos[i].Atributos);
            }
            c.Propiedad(SieteZipConstantes.IdAtributos, atributos);

            c.Byte(SieteZipConstantes.IdFin);
        }

        c.Byte(SieteZipConstantes.IdFin);
        return c.ToArray();
    }

    /// <summary>Un vector de bits del formato: el primero de cada byte es el bit alto.</summary>
    private static byte[] Bits(IReadOnlyList<bool> valores)
    {
        var bytes = new byte[(valores.Count + 7) / 8];
        for (var i = 0; i < valores.Count; i++)
        {
            if (valores[i])
            {
                bytes[i / 8] |= (byte)(0x80 >> (i % 8));
            }
        }
        return bytes;
    }

    /// <summary>Lee un numero del formato desde <paramref name="datos"/>, avanzando <paramref name="posicion"/>.</summary>
    public static ulong LeerNumero(ReadOnlySpan<byte> datos, ref int posicion)
    {
        var primero = datos[posicion++];
        ulong mascara = 0x80;
        ulong valor = 0;
        for (var i = 0; i < 8; i++)
        {
            if ((primero & mascara) == 0)
            {
                // The remaining low bits of the first byte are the highest part of the value.
                return valor | ((primero & (mascara - 1)) << (8 * i));
            }
            valor |= (ulong)datos[posicion++] << (8 * i);
            mascara >>= 1;
        }
        return valor;
    }

    /// <summary>La cabecera en construccion, con los tipos basicos del formato.</summary>
    private sealed class Cabecera : MemoryStream
    {
        public void Byte(byte valor) => WriteByte(valor);

        public void Bytes(ReadOnlySpan<byte> valores) => Write(valores);

        public void UInt32(uint valor)
        {
            Span<byte> cuatro = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(cuatro, valor);
            Write(cuatro);
        }

        /// <summary>
        /// El primer byte lleva un bit 1 inicial por cada byte de mas; por ejemplo, 0x1234 da 0x92 0x34
        /// (los bytes de mas siguen en orden little-endian).
        /// </summary>
        public void Numero(ulong valor)
        {
            byte primero = 0;
            byte mascara = 0x80;
            int i;
            for (i = 0; i < 8; i++)
            {
                if (valor < (1UL << (7 * (i + 1))))
                {
                    primero |= (byte)(valor >> (8 * i));
                    break;
                }
                primero |= mascara;
                mascara >>= 1;
            }
            WriteByte(primero);
            for (; i > 0; i--)
            {
                WriteByte((byte)valor);
                valor >>= 8;
            }
        }

        public void Propiedad(byte id, byte[] datos)
        {
            Byte(id);
            Numero((ulong)datos.Length);
            Bytes(datos);
        }
    }

    /// <summary>El progreso de la compresion, que varias carpetas pueden sumar a la vez.</summary>
    private sealed class Avance(IProgress<ArchiveProgress>? progreso, int totalEntradas, long totalBytes)
    {
        private readonly System.Diagnostics.Stopwatch _reloj = System.Diagnostics.Stopwatch.StartNew();
        private long _bytes;
        private int _entradas;

        public void Empezar(ElementoDeSieteZip miembro)
            => Informar(ArchivePhase.Comprimiendo, miembro.Nombre, miembro.Tamano, Interlocked.Increment(ref _entradas) - 1);

        public void Sumar(int n) => Interlocked.Add(ref _bytes, n);

        public void Finalizar() => Informar(ArchivePhase.Finalizando, "", 0, totalEntradas);

        private void Informar(ArchivePhase fase, string entrada, long tamano, int procesadas)
            => progreso?.Report(new ArchiveProgress
            {
                Fase = fase,
                EntradaActual = entrada,
                TotalBytesEntrada = tamano,
                BytesTotales = Interlocked.Read(ref _bytes),
                TotalBytesEsperados = totalBytes,
                EntradasProcesadas = procesadas,
                TotalEntradas = totalEntradas,
                Transcurrido = _reloj.Elapsed,
            });
    }
}
