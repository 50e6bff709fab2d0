using DravoRio.App.Idiomas;

namespace DravoRio.App.Servicios;

/// <summary>
/// Los diálogos que necesitan los modelos de vista: selectores de archivos, mensajes, preguntas,
/// la contraseña y el "Acerca de".
/// </summary>
public interface IServicioDeDialogos
{
    /// <summary>Fija el idioma de los diálogos que se abran desde ahora.</summary>
    void UsarTextos(Textos textos);

    /// <summary>Pide un archivo; <c>null</c> si se cancela.</summary>
    Task<string?> AbrirArchivoAsync(string titulo, IReadOnlyList<FiltroDeArchivos> filtros);

    /// <summary>Pide varios archivos; vacía si se cancela.</summary>
    Task<IReadOnlyList<string>> AbrirVariosAsync(string titulo, IReadOnlyList<FiltroDeArchivos> filtros);

    /// <summary>Pide una carpeta; <c>null</c> si se cancela.</summary>
    Task<string?> ElegirCarpetaAsync(string titulo);

    /// <summary>Pide dónde guardar; <c>null</c> si se cancela.</summary>
    Task<string?> GuardarComoAsync(string titulo, string nombreSugerido, IReadOnlyList<FiltroDeArchivos> filtros);

    /// <summary>Muestra un mensaje y espera a que se cierre.</summary>
    Task MostrarMensajeAsync(string titulo, string mensaje);

    /// <summary>Pregunta; <c>true</c> si se acepta.</summary>
    Task<bool> ConfirmarAsync(string titulo, string pregunta);

    /// <summary>Pide una contraseña; <c>null</c> si se cancela.</summary>
    Task<string?> PedirContrasenaAsync(string titulo);

    /// <summary>Muestra la ventana "Acerca de".</summary>
    Task MostrarAcercaDeAsync();

    /// <summary>Abre la ruta con la aplicación que el sistema tenga para ella.</summary>
    void AbrirConElSistema(string ruta);
}
