namespace DravoRio.Core.Abstractions
{
    /// <summary>Política habitual a aplicar cuando un archivo de destino ya existe.</summary>
    public enum OverwritePolicy
    {
        /// <summary>Preguntar (en la interfaz gráfica) o cancelar (en modo silencioso).</summary>
        Preguntar,

        /// <summary>Sobrescribir siempre.</summary>
        Sobrescribir,

        /// <summary>Omitir siempre.</summary>
        Omitir,

        /// <summary>Renombrar el que entra.</summary>
        Renombrar,

        /// <summary>Sobrescribir sólo si el que entra es más reciente.</summary>
        SobrescribirSiMasAntiguo,
    }
}
