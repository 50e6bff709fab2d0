namespace DravoRio.Core.Abstractions
{
    /// <summary>Intensidad de compresión seleccionada por el usuario.</summary>
    public enum DravonixCompressionLevel
    {
        /// <summary>Sin compresión (copia directa).</summary>
        Almacenar,

        /// <summary>Compresión muy rápida, menor ratio.</summary>
        Rapido,

        /// <summary>Equilibrio entre velocidad y ratio.</summary>
        Normal,

        /// <summary>Buen ratio, algo más lenta.</summary>
        Bueno,

        /// <summary>Muy buen ratio (consume más memoria).</summary>
        MuyBueno,

        /// <summary>Máximo ratio posible (lento y con más memoria).</summary>
        Maximo,
    }
}
