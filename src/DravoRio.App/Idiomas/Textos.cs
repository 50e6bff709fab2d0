/*
 * Holds all the visible interface text for one language as a single object, with one string
 * property for each label, tooltip, column header, dialog caption, status message and About-window
 * entry, grouped by the screen area that shows it. A Textos is filled once through an object
 * initializer and is then only read. IdiomasDeDravoRio.TextosDe decides which set is built: a key
 * equal to "en", ignoring case, gets the set from Ingles.Crear, and every other key, unknown ones
 * included, gets the set from Espanol.Crear. The class is sealed, so a language cannot be written
 * as a subclass that replaces only a few strings, and each set spells out every string.
 */
namespace DravoRio.App.Idiomas
{
    /// <summary>
    /// Todas las cadenas visibles de la interfaz en un solo idioma. DravoRio trae dos en
    /// total: Espanol e English. Las de {0}/{1} se rellenan con
    /// string.Format; el orden se queda igual en los dos.
    /// </summary>
    public sealed class Textos
    {
        // La cinta.
        public required string MenuArchivo { get; init; }
        /// <summary>
        /// Every property is declared required, so an object initializer that leaves any of them
        /// out fails to compile, and each language set is complete when it is built. Adding a
        /// property here forces every initializer that builds a Textos to supply a value for it.
        /// </summary>
        public required string MenuNuevo { get; init; }
        public required string MenuAbrir { get; init; }
        public required string MenuConvertir { get; init; }
        public required string MenuAutoextraible { get; init; }
        public required string MenuSalir { get; init; }

        public required string MenuOrdenes { get; init; }
        public required string MenuExtraerEn { get; init; }
        public required string MenuVer { get; init; }
        public required string MenuProbar { get; init; }
        public required string MenuEliminar { get; init; }

        public required string MenuHerramientas { get; init; }
        public required string MenuReparar { get; init; }
        public required string MenuInformacion { get; init; }
        public required string MenuContrasena { get; init; }
        public required string MenuAnadirAFavoritos { get; init; }

        public required string MenuFavoritos { get; init; }

        public required string MenuOpciones { get; init; }
        /// <summary>
        /// The setters are init-only, so a Textos cannot be edited after it is built. Switching the
        /// language while the program runs means getting a fresh instance from
        /// IdiomasDeDravoRio.TextosDe and reading the new strings from it.
        /// </summary>
        public required string MenuIdioma { get; init; }
        public required string MenuAyuda { get; init; }
        public required string MenuAcercaDe { get; init; }

        // Los botones y su ayuda.
        public required string BotonAgregar { get; init; }
        public required string BotonExtraerEn { get; init; }
        public required string BotonProbar { get; init; }
        public required string BotonVer { get; init; }
        public required string BotonEliminar { get; init; }
        public required string BotonBuscar { get; init; }
        public required string BotonInformacion { get; init; }
        public required string BotonReparar { get; init; }
        public required string BotonAutoextraible { get; init; }
        public required string BotonConvertir { get; init; }

        /// <summary>
        /// The Ayuda strings follow the Boton strings above in the same order, with two exceptions.
        /// AyudaExtraer is spelled differently from BotonExtraerEn, and AyudaSubir at the end has
        /// no Boton property of the same stem. A search that pairs them by exact name will miss
        /// both.
        /// </summary>
        public required string AyudaAgregar { get; init; }
        public required string AyudaExtraer { get; init; }
        public required string AyudaProbar { get; init; }
        public required string AyudaVer { get; init; }
        public required string AyudaEliminar { get; init; }
        public required string AyudaBuscar { get; init; }
        public required string AyudaInformacion { get; init; }
        public required string AyudaReparar { get; init; }
        public required string AyudaAutoextraible { get; init; }
        public required string AyudaConvertir { get; init; }
        public required string AyudaSubir { get; init; }

        // Los paneles.
        public required string BuscarEnElArchivo { get; init; }
        public required string RotuloCarpetas { get; init; }
        public required string TarjetaInformacion { get; init; }
        /// <summary>
        /// The required modifier only checks that a value is assigned, not what the value is. An
        /// empty string compiles without complaint and would show as blank text in whichever panel
        /// reads it.
        /// </summary>
        public required string SueltaUnArchivo { get; init; }
        public required string FormatosQueSeLeen { get; init; }
        public required string ArrastraParaAgregar { get; init; }
        public required string MensajeInicial { get; init; }

        // La lista y sus columnas.
        public required string ColumnaNombre { get; init; }
        public required string ColumnaTamano { get; init; }
        public required string ColumnaComprimido { get; init; }
        public required string ColumnaRatio { get; init; }
        public required string ColumnaModificado { get; init; }
        public required string ColumnaCrc { get; init; }
        public required string ColumnaAes { get; init; }

        // Lo que se escribe y lo que se le cuenta al usuario.
        public required string EtiquetaCarpeta { get; init; }
        public required string NoDisponible { get; init; }
        public required string SinArchivo { get; init; }
        /// <summary>
        /// When one of these strings is passed to string.Format, its placeholders are checked only
        /// at run time. A translation that refers to {2} when only two values are supplied makes
        /// string.Format throw FormatException. So does a single { or } that is not doubled as {{
        /// or }}.
        /// </summary>
        public required string RecuentoFormato { get; init; }
        /// <summary>
        /// As a worked case, with the values 3 and 10 a text "{0} of {1}" becomes "3 of 10". If a
        /// translation leaves out {1}, string.Format ignores the unused value instead of failing,
        /// so the mistake shows only as missing text on screen.
        /// </summary>
        public required string TotalesFormato { get; init; }
        public required string SeleccionFormato { get; init; }
        public required string DetalleFormato { get; init; }
        public required string DetalleCifrado { get; init; }
        public required string DetalleRecuperacion { get; init; }
        public required string DetalleComentario { get; init; }
        public required string DetalleVolumenes { get; init; }
        public required string DetalleSolido { get; init; }
        public required string Si { get; init; }
        public required string No { get; init; }
        public required string CifradoConNombres { get; init; }
        public required string Cifrado { get; init; }
        public required string Ninguno { get; init; }

        // Dialogos y avisos.
        public required string Aceptar { get; init; }
        public required string Cancelar { get; init; }
        public required string TituloContrasena { get; init; }
        public required string EscribeLaContrasena { get; init; }
        public required string MostrarLaContrasena { get; init; }
        public required string ElegirCarpetaDestino { get; init; }
        public required string AbrirArchivoComprimido { get; init; }
        public required string ArchivosComprimidos { get; init; }
        public required string TodosLosArchivos { get; init; }
        public required string AsistenteTitulo { get; init; }

        // Las solapas del asistente.
        public required string PestanaGeneral { get; init; }
        public required string PestanaAvanzado { get; init; }
        public required string PestanaArchivos { get; init; }
        public required string PestanaComentario { get; init; }
        public required string PestanaAutoextraible { get; init; }

        // Las solapas.
        public required string ArchivoQueSeCrea { get; init; }
        public required string RutaDelArchivo { get; init; }
        /// <summary>
        /// The compiler does not stop an initializer from assigning null to one of these
        /// properties. With nullable reference types enabled it only gives a warning, so a null
        /// could still reach the interface code at run time.
        /// </summary>
        public required string Examinar { get; init; }
        public required string Formato { get; init; }
        public required string NivelDeCompresion { get; init; }
        public required string AyudaDelNivel { get; init; }
        public required string ContrasenaAes { get; init; }
        public required string SinContrasena { get; init; }
        public required string CifrarLosNombres { get; init; }
        public required string CifradoSoloEnZip { get; init; }
        public required string ArchivoSolido { get; init; }
        public required string AyudaDelSolido { get; init; }
        public required string MetodoDeCompresion { get; init; }
        public required string Hilos { get; init; }
        public required string AyudaDeLosHilos { get; init; }
        public required string PartirEnVolumenes { get; init; }
        public required string AyudaDeLosVolumenes { get; init; }

        public required string AnadirArchivos { get; init; }
        public required string AnadirCarpeta { get; init; }
        public required string QuitarElSeleccionado { get; init; }
        public required string ExcluirMascaras { get; init; }

        public required string ComentarioDelArchivo { get; init; }
        public required string AyudaDelComentario { get; init; }

        public required string CrearTambienAutoextraible { get; init; }
        public required string PlataformaDestino { get; init; }
        public required string TituloDelSfx { get; init; }
        public required string MensajeDelSfx { get; init; }
        public required string DestinoDelSfx { get; init; }
        public required string ExtraerSinPreguntar { get; init; }

        public required string Comprimir { get; init; }
        public required string GuardarComo { get; init; }
        /// <summary>
        /// Textos is a class and not a record, so a with expression cannot copy it. A variant that
        /// differs in only a few strings has to be built with a new initializer that lists every
        /// property again.
        /// </summary>
        public required string ArchivoActual { get; init; }
        public required string Total { get; init; }
        public required string Velocidad { get; init; }
        public required string Ratio { get; init; }
        public required string Restante { get; init; }
        public required string Pausar { get; init; }
        public required string Reanudar { get; init; }
        public required string SegundoPlano { get; init; }
        public required string EnPausaAviso { get; init; }

        // Lo que se escribe en segundo plano y al terminar cada orden.
        public required string Abriendo { get; init; }
        public required string Extrayendo { get; init; }
        public required string Comprobando { get; init; }
        public required string Eliminando { get; init; }
        public required string Reparando { get; init; }
        public required string Comprimiendo { get; init; }
        public required string CreandoAutoextraible { get; init; }
        public required string Convirtiendo { get; init; }
        public required string Cancelado { get; init; }
        public required string HaceFaltaLaContrasena { get; init; }
        /// <summary>La contrasena dada no abre el archivo.</summary>
        public required string ContrasenaIncorrecta { get; init; }
        public required string NoSePudoCompletar { get; init; }
        public required string ErrorDeDisco { get; init; }

        public required string ConfirmarEliminar { get; init; }
        public required string TituloEliminar { get; init; }
        public required string EntradasLeidas { get; init; }
        public required string ExtraidosEn { get; init; }
        public required string TodoCorrecto { get; init; }
        public required string Incompleto { get; init; }
        public required string YaEstabaEnFavoritos { get; init; }
        public required string AnadidoAFavoritos { get; init; }
        public required string FaltaElExtractor { get; init; }
        public required string NoHayExtractor { get; init; }
        public required string AutoextraibleCreado { get; init; }
        public required string ConvertidoA { get; init; }
        public required string CreadoArchivo { get; init; }
        /// <summary>
        /// All of these result messages sit in the one instance chosen by the language key. A
        /// message added in one language set but forgotten in the other stops the build, so the two
        /// sets cannot drift apart without the compiler noticing.
        /// </summary>
        public required string AbiertoDesdeCopia { get; init; }
        public required string NoSePudoExtraer { get; init; }
        public required string NoDisponibleAsistente { get; init; }

        // La ventana Acerca de y su comprobacion de la version mas nueva.
        public required string AcercaVersion { get; init; }
        public required string AcercaCopyright { get; init; }
        public required string AcercaAutoria { get; init; }
        public required string AcercaResumen { get; init; }
        public required string AcercaActualizaciones { get; init; }
        public required string AcercaBuscarAhora { get; init; }
        public required string AcercaSinComprobar { get; init; }
        public required string AcercaComprobando { get; init; }
        public required string AcercaAlDia { get; init; }
        public required string AcercaHayVersion { get; init; }
        /// <summary>
        /// AcercaHayVersion and AcercaHayVersionSinFecha are separate required properties. Each
        /// language set has to supply both, even when a given run shows only one of them.
        /// </summary>
        public required string AcercaHayVersionSinFecha { get; init; }
        public required string AcercaNoSePudoComprobar { get; init; }
        public required string AcercaVerLaFicha { get; init; }
        public required string AcercaNovedades { get; init; }
        public required string AcercaComponentes { get; init; }
        public required string AcercaCopiarInformacion { get; init; }
        /// <summary>
        /// AcercaCerrar is a separate property from Aceptar and Cancelar in the dialog group.
        /// Changing the wording of one of them leaves the others as they are.
        /// </summary>
        public required string AcercaCerrar { get; init; }
    }
}
