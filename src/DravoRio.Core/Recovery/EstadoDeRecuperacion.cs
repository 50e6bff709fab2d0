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

        /// <summary>El registro de recuperación es de otro archivo.</summary>
        NoCorresponde,

        /// <summary>El archivo está correcto tras una reparación.</summary>
        Reparado,
    }
}
