/*
 * Password prompt dialog. PedirAsync builds the window, fills its labels from the localized
 * Textos, and shows it modally over the parent. It then returns whatever the accept or cancel
 * handler stored in _resultado before closing. Closing the window any other way leaves the result
 * null.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DravoRio.App.Idiomas;
namespace DravoRio.App.Vistas;
/// <summary>Ventana emergente que pide la contraseña para el cifrado. El campo se alterna entre texto plano y oculto con una casilla.</summary>
public partial class VentanaDeContrasena:Window {private string? _resultado;public VentanaDeContrasena(){InitializeComponent();}
/// <summary>
/// Any control not found by name is skipped, so labels are filled only where they exist. The
/// awaited ShowDialog finishes only after a handler has called Close, so _resultado already holds
/// its final value when it is read.
/// </summary>
public static async Task<string?> PedirAsync(Window padre,string titulo,Textos textos){ArgumentNullException.ThrowIfNull(textos);var ventana=new VentanaDeContrasena{Title=titulo};var encabezado=ventana.FindControl<TextBlock>("Encabezado");if(encabezado!=null){encabezado.Text=titulo;}var explicacion=ventana.FindControl<TextBlock>("Explicacion");if(explicacion!=null){explicacion.Text=textos.EscribeLaContrasena;}var campo=ventana.FindControl<TextBox>("Campo");if(campo!=null){campo.PlaceholderText=textos.TituloContrasena;}var mostrar=ventana.FindControl<CheckBox>("Mostrar");if(mostrar!=null){mostrar.Content=textos.MostrarLaContrasena;}var aceptar=ventana.FindControl<Button>("BotonAceptar");if(aceptar!=null){aceptar.Content=textos.Aceptar;}var cancelar=ventana.FindControl<Button>("BotonCancelar");if(cancelar!=null){cancelar.Content=textos.Cancelar;}await ventana.ShowDialog(padre).ConfigureAwait(true);return ventana._resultado;}
/// <summary>
/// A PasswordChar of '\0' shows the text as typed. Because IsChecked is nullable, only an explicit
/// true reveals the password, and an indeterminate state keeps it hidden.
/// </summary>
private void AlAlternarVisibilidad(object remitente,RoutedEventArgs e){var campo=this.FindControl<TextBox>("Campo");var mostrar=this.FindControl<CheckBox>("Mostrar");if(campo==null||mostrar==null){return;}campo.PasswordChar=mostrar.IsChecked==true?'\0':'●';}
/// <summary>
/// Accepting an empty field returns "" rather than null, so the caller can tell it apart from
/// cancelling.
/// </summary>
private void AlAceptar(object remitente,RoutedEventArgs e){_resultado=this.FindControl<TextBox>("Campo")?.Text;Close();}
private void AlCancelar(object remitente,RoutedEventArgs e){_resultado=null;Close();}
}
