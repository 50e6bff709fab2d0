using DravoRio.Core.Abstractions;
using DravoRio.Core.Exceptions;
using DravoRio.Core.Paths;
using DravoRio.Core.Util;

namespace DravoRio.Core.Formats.Comun;

/// <summary>
/// Decide, entrada a entrada, si el escritor tiene que llevarsela al archivo resultante, y como.
/// El codigo y los formatos comparten estas reglas: <c>borrar</c>, <c>ren</c>, <c>a</c>, <c>u</c> y
/// <c>f</c> dejan de recibir la lista de entradas, simplemente leen el origen, y el resultado, que
/// cada escritor conoce mejor que nadie, lo trata casi lo mismo en todos ellos.
///
/// La unica diferencia entre borrar, renombrar, actualizar o sincronizar es el filtro con el que
/// se recorre el origen.
/// </summary>
internal static class DecisionesDeEdicion
{
    /// <summary>
    /// Las entradas que coinciden con alguna mascara no se escriben. Coincidir cuenta tambien
    /// a las que cuelgan de una carpeta elegida: borrar un arbol elimina lo que hay dentro.
    /// </summary>
    public static Func<string, string?> ParaEliminar(IReadOnlyList<string> mascaras)
    {
        // A null mask list is a caller bug; an empty one is a user error reported with a readable
        // message.
        ArgumentNullException.ThrowIfNull(mascaras);
        if (mascaras.Count == 0)
        {
            throw new DravoRioException("No se indico que entradas eliminar.");
        }

        var patrones = GlobMatcher.Construir(mascaras);
        return nombre =>
        {
            // A trailing slash marks a folder entry; it is dropped so "docs/" and "docs" match the
            // same masks.
            var normalizado = nombre.TrimEnd('/');
            return GlobMatcher.Seleccionada(normalizado, patrones) || AlgunPadreCoincide(normalizado, patrones)
                ? null
                : nombre;
        };
    }

    /// <summary>
    /// Usa el nuevo nombre, conservando la cola. Una carpeta arrastra a todo lo que cuelga de ella.
    /// </summary>
    /// <remarks>
    /// <para>
    /// La barra final se respeta porque en tar significa "esto es una carpeta": la descarta el
    /// normalizador de rutas, asi que respetarla no cambia el nombre real, y en ZIP o 7z decide
    /// como se guarda la carpeta.
    /// </para>
    /// </remarks>
    public static Func<string, string?> ParaRenombrar(string viejo, string nuevo)
    {
        ArgumentException.ThrowIfNullOrEmpty(viejo);
        ArgumentException.ThrowIfNullOrEmpty(nuevo);

        return nombre =>
        {
            var esCarpeta = nombre.EndsWith('/');
            var normalizado = nombre.TrimEnd('/');

            // Exact match keeps the folder marker: "img/" renamed to "fotos" becomes "fotos/".
            if (string.Equals(normalizado, viejo, ArchivePath.ComparacionDeRutas))
            {
                return esCarpeta ? nuevo + '/' : nuevo;
            }

            // Example: old "img", entry "img/a/b.png" gives tail "a/b.png" and result
            // "fotos/a/b.png"; "imgx/b.png" is not touched.
            if (EsDescendienteDe(normalizado, viejo))
            {
                var cola = normalizado[(viejo.Length + 1)..];
                return esCarpeta ? nuevo + '/' + cola + '/' : nuevo + '/' + cola;
            }

            return nombre;
        };
    }

    /// <summary>
    /// <c>u</c> anade las que no estan ya y las que han cambiado; <c>f</c> solo sustituye las que
    /// ya estaban, asi que las nuevas no se anaden nunca.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <c>f</c> sustituye por nombre, la misma regla que tienen <c>a</c> y <c>u</c>: la entrada del
    /// origen que coincide sale renovada, con lo que tenga al dia.
    /// </para>
    /// </remarks>
    public static PlanDeEdicion PlanificarActualizacion(
        IReadOnlyDictionary<string, DateTimeOffset?> existentes,
        IReadOnlyList<SourceItem> candidatos,
        UpdateMode modo)
    {
        ArgumentNullException.ThrowIfNull(existentes);
        ArgumentNullException.ThrowIfNull(candidatos);

        // An unknown mode behaves as a plain update.
        var modoReal = !Enum.IsDefined(modo) ? UpdateMode.Actualizar : modo;

        var aEscribir = new List<SourceItem>();
        var omitidas = 0;

        foreach (var candidato in candidatos)
        {
            // Lookup uses the raw path, so existing keys must be stored in the same form as
            // RutaEnArchivo.
            var encontrada = existentes.TryGetValue(candidato.RutaEnArchivo, out var antigua);

            // Refresh never adds: a candidate with no counterpart in the archive is only counted
            // as skipped.
            if (!encontrada && modoReal == UpdateMode.Refrescar)
            {
                omitidas++;
                continue;
            }

            // Directories always replace, and an existing entry with no recorded date is always
            // overwritten.
            var sustituyeAAntigua = candidato.EsDirectorio
                || !antigua.HasValue
                || candidato.Modificacion > antigua.Value + MargenDeFecha;

            if (encontrada && !sustituyeAAntigua)
            {
                omitidas++;
                continue;
            }

            aEscribir.Add(candidato);
        }

        // La entrada la rescribe el propio escritor, asi que quitarla del resto basta para
        // sustituirla.
        var reemplazadas = new HashSet<string>(
            aEscribir.Select(e => e.RutaEnArchivo),
            ArchivePath.ComparadorDeRutas);

        // Sincronizar deja el archivo solo con lo que hay en disco: cada entrada que ya no tiene
        // candidato que la ocupe se descarta.
        var presentesEnDisco = modoReal == UpdateMode.Sincronizar
            ? new HashSet<string>(candidatos.Select(c => c.RutaEnArchivo), ArchivePath.ComparadorDeRutas)
            : null;

        // Returning null drops the source entry; otherwise its name passes through unchanged.
        Func<string, string?> decidir = nombre =>
        {
            var normalizado = nombre.TrimEnd('/');
            // In sync mode any source entry without a candidate of the same path is dropped, even
            // if unchanged.
            return reemplazadas.Contains(normalizado) || (presentesEnDisco is not null && !presentesEnDisco.Contains(normalizado))
                ? null
                : nombre;
        };

        return new PlanDeEdicion(aEscribir, omitidas, decidir);
    }

    /// <summary>
    /// Comprueba y normaliza el par viejo/nuevo de un renombrado; compartida por los lectores
    /// para que el mensaje no dependa de por donde entre la orden.
    /// </summary>
    public static (string Viejo, string Nuevo) ComprobarRenombrado(string nombreViejo, string nombreNuevo)
    {
        // Both names are normalised before comparing, so "a/" and "a" count as the same name.
        var viejo = ArchivePath.NormalizarParaArchivo(nombreViejo).TrimEnd('/');
        var nuevo = ArchivePath.NormalizarParaArchivo(nombreNuevo).TrimEnd('/');

        if (viejo.Length == 0)
        {
            throw new DravoRioException($"'{nombreViejo}' no es un nombre valido dentro del archivo.");
        }

        if (nuevo.Length == 0)
        {
            throw new DravoRioException($"'{nombreNuevo}' no es un nombre valido dentro del archivo.");
        }

        // Compared with the archive's path rule, so a rename differing only in case may be
        // rejected.
        if (string.Equals(viejo, nuevo, ArchivePath.ComparacionDeRutas))
        {
            throw new DravoRioException("El nombre nuevo es el mismo que el viejo.");
        }

        return (viejo, nuevo);
    }

    /// <summary>
    /// Si <paramref name="nombre"/> esta dentro de <paramref name="carpeta"/>, a cualquier
    /// profundidad. La carpeta no es descendiente de si misma.
    /// </summary>
    public static bool EsDescendienteDe(string nombre, string carpeta)
    {
        // The separator check comes first so "docsx" is not treated as inside "docs"; equal length
        // returns false.
        return nombre.Length > carpeta.Length
            && nombre[carpeta.Length] == '/'
            && nombre.StartsWith(carpeta, ArchivePath.ComparacionDeRutas);
    }

    private static bool AlgunPadreCoincide(string nombre, IReadOnlyList<GlobMatcher> patrones)
    {
        // Si se ha comprimido una carpeta, sus entradas llevan solo las hojas, asi que el archivo
        // no recuerda la carpeta: borrar esa carpeta con una mascara tiene que valer para las que
        // cuelgan de ella.
        var inicioPadre = nombre.LastIndexOf('/');
        // Stops at index 0, so a name starting with "/" never tests the empty parent.
        while (inicioPadre > 0)
        {
            var padre = nombre[..inicioPadre];
            if (GlobMatcher.Seleccionada(padre, patrones))
            {
                return true;
            }
            // Walks up one level at a time: "a/b/c" tests "a/b", then "a".
            inicioPadre = padre.LastIndexOf('/');
        }

        return false;
    }

    /// <summary>
    /// Un directorio en vivo y el que contenia el archivo pueden discrepar en la fecha de uno de
    /// sus miembros hasta por la resolucion del sistema de archivos.
    /// </summary>
    private static readonly TimeSpan MargenDeFecha = TimeSpan.FromSeconds(2);
}
