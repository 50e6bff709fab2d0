using System.Collections.Generic;

namespace DravoRio.App.Servicios;

/// <summary>
/// Un filtro del dialogo de archivos: su nombre y los patrones que acepta.
/// </summary>
public readonly record struct FiltroDeArchivos(string Nombre, IReadOnlyList<string> Patrones);
