using System;
using System.Collections.Generic;
using System.Linq;

namespace DravoRio.Core.Abstractions
{
    /// <summary>Gravedad de una <see cref="ArchiveIssue" />.</summary>
    public enum IssueSeverity
    {
        /// <summary>Hecho anómalo pero no determinante.</summary>
        Advertencia,

        /// <summary>Error confirmado.</summary>
        Error,
    }

    /// <summary>Resultado de probar la integridad de un archivo.</summary>
    public sealed record TestResult
    {
        /// <summary>Número de entradas examinadas.</summary>
        public int EntradasProbadas { get; init; }

        /// <summary>Número de entradas que han pasado todas las comprobaciones.</summary>
        public int EntradasCorrectas { get; init; }

        /// <summary>Número de entradas con algún error.</summary>
        public int EntradasConError { get; init; }

        /// <summary>Número de entradas que no se han podido comprobar (formato no soportado, cifradas, etc.).</summary>
        public int EntradasOmitidas { get; init; }

        /// <summary>Total de bytes cuya integridad se ha verificado.</summary>
        public long BytesVerificados { get; init; }

        /// <summary>Lista detallada de incidencias encontradas.</summary>
        public IReadOnlyList<ArchiveIssue> Incidencias { get; init; } = Array.Empty<ArchiveIssue>();

        /// <summary><c>true</c> si no hay ninguna incidencia de gravedad error y todas las entradas se han podido comprobar sin errores.</summary>
        public bool TodoCorrecto => EntradasConError == 0 && EntradasOmitidas == 0 &&
                                    !Incidencias.Any(i => i.Gravedad == IssueSeverity.Error);
    }
}
