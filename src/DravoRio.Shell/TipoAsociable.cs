/*
 * A file type that can be registered: extension, description, MIME type, icon name and read-only
 * flag.
 */
namespace DravoRio.Shell;

public readonly record struct TipoAsociable(string Extension, string Descripcion, string Mime, string Icono, bool SoloLectura = false);
