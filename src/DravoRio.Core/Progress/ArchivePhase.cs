namespace DravoRio.Core.Progress
{
    /// <summary>Fase actual de una operación larga.</summary>
    public enum ArchivePhase
    {
        /// <summary>Explorando el origen para estimar tamaño.</summary>
        Explorando,

        /// <summary>Comprimiendo archivos.</summary>
        Comprimiendo,

        /// <summary>Extrayendo archivos.</summary>
        Extrayendo,

        /// <summary>Probando integridad.</summary>
        Probando,

        /// <summary>Reconstruyendo archivo dañado.</summary>
        Reparando,

        /// <summary>Finalizando (escribiendo central directory, cerrando, etc.).</summary>
        Finalizando,
    }
}
