using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DravoRio.App.Idiomas
{
    /// <summary>Un idioma de la interfaz: su clave (es, en) y su nombre visible.</summary>
    public readonly record struct Idioma(string Clave, string Nombre);

    /// <summary>
    /// Los idiomas que acompanan a DravoRio.
    /// </summary>
    public static class IdiomasDeDravoRio
    {
        public static IReadOnlyList<Idioma> Todos { get; } = [new Idioma("es", "Espanol"), new Idioma("en", "English")];

        /// <summary>Busca un idioma por su clave. Si no existe, vuelve al del sistema y luego al ingles.</summary>
        public static Idioma Buscar(string clave) =>
            Todos.FirstOrDefault(i => string.Equals(i.Clave, clave, StringComparison.OrdinalIgnoreCase), DelSistema());

        /// <summary>Espanol cuando el sistema esta en espanol; en los demas casos, ingles.</summary>
        public static Idioma DelSistema() =>
            string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "es", StringComparison.OrdinalIgnoreCase)
                ? Todos[0]
                : Todos[1];

        /// <summary>
        /// Only the key "en", in any letter case, gives English. Any other key, including an
        /// unknown one, gives the Spanish set. It does not fall back to the system language as
        /// Buscar does.
        /// </summary>
        public static Textos TextosDe(Idioma idioma) =>
            string.Equals(idioma.Clave, "en", StringComparison.OrdinalIgnoreCase) ? Ingles.Crear() : Espanol.Crear();
    }
}
