namespace DravoRio.Core.Abstractions
{
    /// <summary>Modo de actualización de un archivo existente.</summary>
    public enum UpdateMode
    {
        /// <summary>Añadir y reemplazar entradas.</summary>
        Agregar = 0,

        /// <summary>Actualizar las entradas más antiguas y añadir las nuevas.</summary>
        Actualizar = 1,

        /// <summary>Actualizar sólo las entradas ya existentes.</summary>
        Refrescar = 2,

        /// <summary>Dejar el archivo igual que el origen.</summary>
        Sincronizar = 3,
    }
}
