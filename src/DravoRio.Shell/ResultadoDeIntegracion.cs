/*
 * Outcome of an integration run: steps, warnings and whether it was only simulated.
 */
using System.Collections.Generic;

namespace DravoRio.Shell;

public sealed record ResultadoDeIntegracion(string Sistema, IReadOnlyList<PasoDeIntegracion> Pasos, IReadOnlyList<string> Avisos, bool Simulado);
