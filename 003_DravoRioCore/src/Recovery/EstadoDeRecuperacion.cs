namespace DravoRio.Core.Recovery
{
    /// <summary>
    /// Estado de un archivo de cara a un intento de recuperación.
    /// </summary>
    public enum EstadoDeRecuperacion
    {
        /// <summary>El archivo está completo.</summary>
        Intacto,

        /// <summary>El archivo está dañado pero puede repararse.</summary>
        Reparable,

        /// <summary>El archivo está demasiado dañado para repararlo.</summary>
        DemasiadoDanado,

        /// <summary>Formato no soportado.</summary>
        NoCorresponde,
    }
}
