using System.Runtime.InteropServices;

namespace DravoRio.Shell.Windows;

/// <summary>
/// Definiciones P/Invoke mínimas. Dos constantes y una llamada: no merece una dependencia aparte.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static partial class NativeMethods
{
    /// <summary>SHCNE_ASSOCCHANGED: el Explorador relee las asociaciones de archivo.</summary>
    public const uint ShcneAssocchanged = 0x08000000;

    /// <summary>SHCNF_IDLIST: los dos últimos argumentos son <c>null</c>.</summary>
    public const uint ShcnfIdlist = 0x0000;

    /// <summary>
    /// Avisa al Explorador de que las asociaciones han cambiado, para que los iconos y "Abrir con"
    /// se actualicen sin tener que cerrar sesión.
    /// </summary>
    [LibraryImport("shell32.dll", EntryPoint = "SHChangeNotify")]
    public static partial void SHChangeNotify(uint evento, uint banderas, nint primero, nint segundo);
}
