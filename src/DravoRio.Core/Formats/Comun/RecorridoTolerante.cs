using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;

namespace DravoRio.Core.Formats.Comun;

/// <summary>
/// Propaga un recorrido de entradas reportando en vez de escapar el <b>fallo de datos</b>.
/// SharpCompress lee a su ritmo: al hallar un extremo incoherente o una cabecera dañada
/// <i>durante</i> la lectura, la excepción brota donde no la capturan las pruebas
/// <c>try/catch</c> alrededor de cada entrada, y hundía el listado y la verificación cuando
/// el archivo ya había resuelto de firme las entradas anteriores. Usado por el probador y
/// por el listado completo.
/// </summary>
internal static class RecorridoTolerante
{
    /// <summary>
    /// Recorre <paramref name="origen"/> y, si la lectura revienta a mitad, deja de pedir
    /// entradas, avisa con una incidencia y termina en vez de escapar; las entradas ya
    /// devueltas quedan buenas. La cancelación se deja pasar.
    /// </summary>
    /// <param name="origen">Entradas resueltas; el recorrido se detiene en el primer fallo.</param>
    /// <param name="avisar">Recibe la incidencia (la misma que ya genera la lectura).</param>
    /// <param name="ct">Cancelación de la operación.</param>
    /// <returns>Las mismas entradas, hasta el primer fallo de datos.</returns>
    public static async IAsyncEnumerable<EntradaLeida> Recorrer(
        IAsyncEnumerable<EntradaLeida> origen,
        Action<ArchiveIssue> avisar,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(origen);
        ArgumentNullException.ThrowIfNull(avisar);

        // The token is passed to the source enumerator and checked on every iteration, so
        // cancellation stops the loop even between entries.
        IAsyncEnumerator<EntradaLeida> entradas = origen.GetAsyncEnumerator(ct);
        await using var liberacion = entradas.ConfigureAwait(false);
        for (;;)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Only advancing the reader is guarded; an exception thrown while the caller
                // processes the current entry is not caught here.
                if (!await entradas.MoveNextAsync().ConfigureAwait(false)) break;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ErroresDeDatos.EsDanoDeDatos(ex))
            {
                // The issue has an empty path because the failure belongs to the archive, not to
                // one entry; iteration stops and yields no more entries.
                avisar(new ArchiveIssue(IssueSeverity.Error, string.Empty,
                    "No se pudo seguir leyendo el archivo; esta danado o incompleto: " + ex.Message));
                break;
            }
            yield return entradas.Current;
        }
    }
}
