namespace DravoRio.Core.Abstractions
{
    /// <summary>Forma de guardar las rutas de los archivos dentro del archivo comprimido.</summary>
    public enum PathMode
    {
        /// <summary>Mantiene rutas relativas respecto de cada origen (comportamiento habitual).</summary>
        Relativas,

        /// <summary>Guarda rutas absolutas dentro del archivo.</summary>
        Absolutas,

        /// <summary>Guarda sólo el nombre del archivo, sin directorios.</summary>
        SinRutas,
    }
}
