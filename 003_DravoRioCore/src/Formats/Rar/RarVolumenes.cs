using DravoRio.Core.Abstractions;

namespace DravoRio.Core.Formats.Rar;

// PLACEHOLDER (issue 2): replaced by the real RAR volume and header readers.
internal static class RarVolumenes
{
    public static string PrimerVolumen(string ruta) => throw new NotImplementedException();
    public static IEnumerable<string> Conjunto(string primero) => throw new NotImplementedException();
}

internal static class RarCabeceraPrincipal
{
    public static DatosDeCabeceraRar Leer(string primerVolumen) => throw new NotImplementedException();
}

internal sealed record DatosDeCabeceraRar(bool Reconocida, ArchiveFormat Version, bool Solido,
    bool EncabezadosCifrados, bool Multivolumen, bool ConRegistroDeRecuperacion);
