using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PriroNix;

/// <summary>
/// Los dibujos de los botones de la cinta, del panel Familias y de la ventana de Topografía.
/// El arte no está en el repositorio: hasta que llegue, cada uno es una imagen en blanco
/// (transparente) del tamaño de un botón grande de la cinta.
/// </summary>
internal static class Iconos
{
    public static ImageSource Familias { get; } = EnBlanco();
    public static ImageSource Topografia { get; } = EnBlanco();

    private static ImageSource EnBlanco()
    {
        const int lado = 32;
        var imagen = BitmapSource.Create(lado, lado, 96, 96, PixelFormats.Bgra32, null, new byte[lado * lado * 4], lado * 4);
        imagen.Freeze();   // se usa desde cualquier hilo (la cinta, el panel y la ventana)
        return imagen;
    }
}
