/*
 * Runs the benchmark for a single format at a single level, gathers the streamed measurements into
 * a list, and checks that exactly one comes back, covering one megabyte with a plausible ratio and
 * nonzero compress and extract times.
 */
using DravoRio.Core.Abstractions;
using DravoRio.Core.Benchmark;

namespace DravoRio.Tests.Extra;

public class BancoTests
{
    [Fact]
    public async Task MideUnFormatoAUnNivel()
    {
        var medidas = new List<MedidaDelBanco>();
        await foreach (var m in Banco.EjecutarAsync(new OpcionesDelBanco
                       { Megabytes = 1, Formatos = [".zip"], Niveles = [DravonixCompressionLevel.Rapido] }))
        {
            medidas.Add(m);
        }

        var medida = Assert.Single(medidas);
        // One megabyte is taken as 1 048 576 bytes, that is 1 024 × 1 024.
        Assert.Equal(1048576, medida.BytesOriginales);
        // A quarter of the data is random, so the ratio stays well below 75 %.
        Assert.InRange(medida.Ratio, 20, 75);
        Assert.True(medida.TiempoComprimiendo > TimeSpan.Zero && medida.TiempoExtrayendo > TimeSpan.Zero);
    }
}
