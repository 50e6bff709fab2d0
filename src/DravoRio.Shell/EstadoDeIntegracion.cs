/*
 * Holds one platform's install state, its associations and detail messages.
 */
using System.Collections.Generic;

namespace DravoRio.Shell;

public sealed record EstadoDeIntegracion(string Sistema, bool Instalado, IReadOnlyList<string> Asociaciones, IReadOnlyList<string> Detalles);
