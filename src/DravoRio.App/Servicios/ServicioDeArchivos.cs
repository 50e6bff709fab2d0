/*
 * Turns each archive operation the app requests into a call on DravoRio.Core. Each method asks the
 * shared ArchiveManager for the provider that matches the path, builds ArchiveOptions from the
 * password when that is all the caller passes, and awaits the provider with ConfigureAwait(false),
 * since nothing here touches the UI. Repair is the exception. It chooses between parity repair,
 * when a recovery record sits beside the archive, and ZIP reconstruction into a new file, then
 * turns either outcome into a ResultadoDeArreglo with a readable message. Conversion wraps the
 * same manager in an ArchiveConverter.
 */
using DravoRio.Core;
using DravoRio.Core.Abstractions;
using DravoRio.Core.Conversion;
using DravoRio.Core.Options;
using DravoRio.Core.Progress;
using DravoRio.Core.Recovery;

namespace DravoRio.App.Servicios;

/// <summary>
/// <see cref="IServicioDeArchivos"/> apoyado en <see cref="ArchiveManager"/> de DravoRio.Core.
/// </summary>
/// <remarks>
/// No sabe nada de Avalonia ni de dialogos: solo traduce cada orden al proveedor que
/// proceda y a la llamada correspondiente.
/// </remarks>
public sealed class ServicioDeArchivos : IServicioDeArchivos
{
    /// <summary>
    /// One manager is shared by every operation and by each converter built in ConvertirAsync, so
    /// all of them pick the provider for a path the same way.
    /// </summary>
    private readonly ArchiveManager _gestor = new();

    public async Task<ArchiveInfo> InformacionAsync(
        string ruta,
        string? contrasena,
        CancellationToken ct)
    {
        (var proveedor, _) = _gestor.AbrirParaLeer(ruta);
        // Only the password is forwarded; every other option keeps the default of a freshly
        // created ArchiveOptions.
        return await proveedor
            .ObtenerInformacionAsync(ruta, new ArchiveOptions { Contrasena = contrasena }, ct)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ArchiveEntry>> ListarAsync(
        string ruta,
        string? contrasena,
        CancellationToken ct)
    {
        (var proveedor, _) = _gestor.AbrirParaLeer(ruta);
        var entradas = new List<ArchiveEntry>();

        // Drains the provider's asynchronous stream into a list so the caller gets every entry at
        // once; an exception from the stream, cancellation included, ends the method without
        // returning the partial list.
        await foreach (var entrada in proveedor
            .ListarAsync(ruta, new ArchiveOptions { Contrasena = contrasena }, ct)
            .ConfigureAwait(false))
        {
            entradas.Add(entrada);
        }

        return entradas;
    }

    public async Task<ExtractResult> ExtraerAsync(
        string ruta,
        string destino,
        ExtractOptions opciones,
        IProgress<ArchiveProgress>? progreso,
        CancellationToken ct)
    {
        (var proveedor, _) = _gestor.AbrirParaLeer(ruta);
        return await proveedor
            .ExtraerAsync(ruta, destino, opciones, progreso, ct)
            .ConfigureAwait(false);
    }

    public async Task<AddResult> AgregarAsync(
        string ruta,
        IReadOnlyList<string> origenes,
        ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso,
        CancellationToken ct)
    {
        // Adding uses AbrirParaEscribir, which returns the provider alone, whereas the other calls
        // take a pair from AbrirParaLeer and discard its second item.
        var proveedor = _gestor.AbrirParaEscribir(ruta);
        return await proveedor
            .AgregarAsync(ruta, origenes, opciones, progreso, ct)
            .ConfigureAwait(false);
    }

    public async Task<AddResult> EliminarAsync(
        string ruta,
        IReadOnlyList<string> mascaras,
        ArchiveOptions opciones,
        IProgress<ArchiveProgress>? progreso,
        CancellationToken ct)
    {
        (var proveedor, _) = _gestor.AbrirParaLeer(ruta);
        return await proveedor
            .EliminarAsync(ruta, mascaras, opciones, progreso, ct)
            .ConfigureAwait(false);
    }

    public async Task<TestResult> ProbarAsync(
        string ruta,
        string? contrasena,
        IProgress<ArchiveProgress>? progreso,
        CancellationToken ct)
    {
        (var proveedor, _) = _gestor.AbrirParaLeer(ruta);
        return await proveedor
            .ProbarAsync(ruta, new ArchiveOptions { Contrasena = contrasena }, progreso, ct)
            .ConfigureAwait(false);
    }

    public async Task<ResultadoDeArreglo> RepararAsync(string ruta, CancellationToken ct)
    {
        // Si hay un registro de recuperacion junto al archivo, se repara con paridad.
        if (File.Exists(RegistroDeRecuperacion.RutaDelRegistro(ruta)))
        {
            var recuperacion = await RegistroDeRecuperacion
                .RepararAsync(ruta, null, ct)
                .ConfigureAwait(false);

            // Arm order matters. The guarded Reparado arm comes first, so a repair that rebuilt at
            // least one chunk reports its count, and only a Reparado with zero rebuilt chunks
            // reaches the "already fine" message. Any state not listed falls into the last arm,
            // which just prints its name.
            return recuperacion.Estado switch
            {
                EstadoDeRecuperacion.Reparado when recuperacion.TrozosReparados > 0 =>
                    new ResultadoDeArreglo(
                        true,
                        $"Reparado: se reconstruyeron {recuperacion.TrozosReparados} de "
                        + $"{recuperacion.Trozos} trozos."),
                EstadoDeRecuperacion.Reparado =>
                    new ResultadoDeArreglo(true, "El archivo ya estaba bien: no habia nada que reparar."),
                EstadoDeRecuperacion.DemasiadoDanado =>
                    new ResultadoDeArreglo(
                        false,
                        $"Hay demasiado dano: {recuperacion.TrozosDanados} trozos mal y solo "
                        + $"{recuperacion.TrozosDeParidad} de paridad utiles."),
                EstadoDeRecuperacion.NoCorresponde =>
                    new ResultadoDeArreglo(
                        false,
                        "El registro de recuperacion no corresponde a este archivo."),
                _ => new ResultadoDeArreglo(false, $"Estado: {recuperacion.Estado}."),
            };
        }

        // Without a recovery record the file is rebuilt as ZIP into a sibling path. For
        // /d/copia.zip, ChangeExtension(ruta, null) gives /d/copia, so the result is
        // /d/copia.reparado.zip; a path with no extension, such as datos, gives datos.reparado.
        string destino = Path.ChangeExtension(ruta, null)
            + ".reparado" + Path.GetExtension(ruta);

        var zip = await DravoRio.Core.Formats.Zip.ZipReparacion
            .ReconstruirAsync(ruta, destino, ct)
            .ConfigureAwait(false);

        // Success depends only on the recovered count: zero entries is reported as failure.
        return zip.Recuperadas > 0
            ? new ResultadoDeArreglo(
                true,
                $"Reconstruidas {zip.Recuperadas} entrada(s) en {Path.GetFileName(destino)}.")
            : new ResultadoDeArreglo(false, "No se encontro ninguna entrada recuperable.");
    }

    public async Task<ResultadoDeConversion> ConvertirAsync(
        string ruta,
        string destino,
        string? contrasena,
        CancellationToken ct)
    {
        // Each call builds a fresh converter that shares _gestor, so it resolves formats exactly
        // like the other operations.
        var convertisor = new ArchiveConverter(_gestor);

        ConvertResult resultado = await convertisor.ConvertirAsync(
            ruta,
            destino,
            new ArchiveOptions { Contrasena = contrasena },
            false,
            null,
            ct).ConfigureAwait(false);

        // Only the entry count and destination size reach the app; nothing else from ConvertResult
        // is passed on.
        return new ResultadoDeConversion(resultado.Entradas, resultado.TamanoDestino);
    }

    public IReadOnlyList<string> ExtensionesDeEscritura() => _gestor.ExtensionesDeEscritura();
}
