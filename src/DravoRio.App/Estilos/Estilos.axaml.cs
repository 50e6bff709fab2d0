using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace DravoRio.App.Estilos;

/// <summary>
/// Los estilos compartidos de DravoRio: carga Estilos.axaml y le añade los de
/// <see cref="Poblar"/>.
/// </summary>
public partial class Estilos : Styles
{
    /// <summary>Crea los estilos; el compilador de XAML pasa sus servicios al incluirlos.</summary>
    public Estilos(IServiceProvider? servicios = null)
    {
        AvaloniaXamlLoader.Load(servicios, this);
        // The dynamic resource references need a service provider; an empty one leaves them
        // anchored on the styled control, which is where the palette is looked up anyway.
        Poblar(servicios ?? new ServiciosVacios(), this);
    }

    /// <summary>Proveedor sin servicios, para cuando los estilos se crean desde código.</summary>
    private sealed class ServiciosVacios : IServiceProvider
    {
        public object? GetService(Type tipo) => null;
    }
}
