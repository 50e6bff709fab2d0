/*
 * Supplies dialogs tied to one main window. File and folder pickers go through the window's
 * Avalonia StorageProvider, each FiltroDeArchivos becomes a picker file type via Traducir, and the
 * results come back as local paths, or null when nothing usable was chosen. The app's own message,
 * password and about windows get the texts in force when they open. Awaits use
 * ConfigureAwait(true), so they resume on the captured UI context.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using DravoRio.App.Idiomas;
using DravoRio.App.Vistas;

namespace DravoRio.App.Servicios;

/// <summary>
/// Da los dialogos: las ventanas propias de la aplicacion y los selectores de archivos.
/// </summary>
public sealed class ServicioDeDialogos : IServicioDeDialogos
{
    private readonly Window _ventana;
    /// <summary>
    /// Starts in the system language; UsarTextos replaces it, and each dialog reads the field only
    /// when it opens.
    /// </summary>
    private Textos _textos = IdiomasDeDravoRio.TextosDe(IdiomasDeDravoRio.DelSistema());

    public ServicioDeDialogos(Window ventana)
    {
        // Required because every picker and dialog takes this window as owner or storage source.
        _ventana = ventana ?? throw new ArgumentNullException(nameof(ventana));
    }

    /// <summary>Fija el idioma de los dialogos que de aqui en adelante se abran.</summary>
    public void UsarTextos(Textos textos) =>
        _textos = textos ?? throw new ArgumentNullException(nameof(textos));

    // ---------------------------------------------------------------- archivos --

    public async Task<string?> AbrirArchivoAsync(
        string titulo,
        IReadOnlyList<FiltroDeArchivos> filtros)
    {
        IStorageProvider proveedor = _ventana.StorageProvider;

        // Traducir creates one FilePickerFileType per filter, copying its patterns and keeping the
        // filters' order.
        var opciones = new FilePickerOpenOptions
        {
            Title = titulo,
            AllowMultiple = false,
            FileTypeFilter = Traducir(filtros),
        };

        IReadOnlyList<IStorageFile> elegidos =
            await proveedor.OpenFilePickerAsync(opciones).ConfigureAwait(true);

        // Null covers both a cancelled picker (empty list) and a chosen file for which
        // TryGetLocalPath finds no local path.
        return elegidos.Count > 0 ? elegidos[0].TryGetLocalPath() : null;
    }

    public async Task<IReadOnlyList<string>> AbrirVariosAsync(
        string titulo,
        IReadOnlyList<FiltroDeArchivos> filtros)
    {
        IStorageProvider proveedor = _ventana.StorageProvider;

        var opciones = new FilePickerOpenOptions
        {
            Title = titulo,
            AllowMultiple = true,
            FileTypeFilter = Traducir(filtros),
        };

        IReadOnlyList<IStorageFile> elegidos =
            await proveedor.OpenFilePickerAsync(opciones).ConfigureAwait(true);

        // The Length > 0 pattern drops null and empty paths, so the list can be shorter than the
        // selection and is empty on cancel; r! only silences the nullability warning after that
        // filter.
        return elegidos
            .Select(f => f.TryGetLocalPath())
            .Where(r => r is { Length: > 0 })
            .Select(r => r!)
            .ToList();
    }

    public async Task<string?> ElegirCarpetaAsync(string titulo)
    {
        IStorageProvider proveedor = _ventana.StorageProvider;

        var opciones = new FolderPickerOpenOptions
        {
            Title = titulo,
            AllowMultiple = false,
        };

        IReadOnlyList<IStorageFolder> elegidas =
            await proveedor.OpenFolderPickerAsync(opciones).ConfigureAwait(true);

        return elegidas.Count > 0 ? elegidas[0].TryGetLocalPath() : null;
    }

    public async Task<string?> GuardarComoAsync(
        string titulo,
        string nombreSugerido,
        IReadOnlyList<FiltroDeArchivos> filtros)
    {
        IStorageProvider proveedor = _ventana.StorageProvider;

        var opciones = new FilePickerSaveOptions
        {
            Title = titulo,
            SuggestedFileName = nombreSugerido,
            FileTypeChoices = Traducir(filtros),
        };

        IStorageFile? elegido =
            await proveedor.SaveFilePickerAsync(opciones).ConfigureAwait(true);

        // A closed save dialog yields null, and the null-conditional passes it on as null.
        return elegido?.TryGetLocalPath();
    }

    // -------------------------------------------------- dialogos de DravoRio --

    public Task MostrarMensajeAsync(string titulo, string mensaje) =>
        VentanaDeMensaje.MostrarAsync(_ventana, titulo, mensaje, _textos, conCancelar: false);

    public async Task<bool> ConfirmarAsync(string titulo, string pregunta) =>
        await VentanaDeMensaje.PreguntarAsync(_ventana, titulo, pregunta, _textos)
            .ConfigureAwait(true);

    public Task<string?> PedirContrasenaAsync(string titulo) =>
        VentanaDeContrasena.PedirAsync(_ventana, titulo, _textos);

    public Task MostrarAcercaDeAsync() =>
        VentanaAcercaDe.MostrarAsync(_ventana, _textos);

    public void AbrirConElSistema(string ruta)
    {
        // Only Win32Exception and InvalidOperationException are swallowed; any other exception
        // reaches the caller. The using disposes the Process handle immediately without waiting
        // for the program, and Start may return null.
        try
        {
            // UseShellExecute deja la apertura en manos del sistema, que sabe cual es la
            // aplicacion de cada tipo de archivo. Tambien abre las carpetas directamente
            // en el explorador.
            using System.Diagnostics.Process? proceso = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            // Si el sistema no sabe con que abrir la ruta, no se hace nada.
        }
    }

    // --------------------------------------------------------------- internas --

    private static List<FilePickerFileType> Traducir(IReadOnlyList<FiltroDeArchivos> filtros) =>
        filtros
            .Select(f => new FilePickerFileType(f.Nombre)
            {
                Patterns = [.. f.Patrones],
            })
            .ToList();
}
