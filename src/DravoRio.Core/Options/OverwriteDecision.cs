namespace DravoRio.Core.Options
{
    /// <summary>Decisión tomada ante un archivo de destino que ya existe.</summary>
    public enum OverwriteDecision
    {
        /// <summary>Omitir este archivo solamente (sin tocar el existente).</summary>
        Omitir,

        /// <summary>Sobrescribir este archivo.</summary>
        Sobrescribir,

        /// <summary>Renombrar el que entra.</summary>
        Renombrar,

        /// <summary>Sobrescribir éste y todos los posteriores.</summary>
        SobrescribirTodo,

        /// <summary>Omitir éste y todos los posteriores.</summary>
        OmitirTodo,

        /// <summary>Cancelar la operación completa.</summary>
        Cancelar,
    }
}
