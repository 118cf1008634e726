using System;
using System.Threading.Tasks;
using System.Windows;

namespace PriroNix
{
    // Lo que el panel y la ventana de topografía piden al navegador, sea WebView2 (Navegador)
    // o el CefSharp que trae Revit (NavegadorCef).
    internal interface INavegador
    {
        // El control que se mete en la ventana.
        UIElement Control { get; }

        // Ya se le pueden mandar mensajes a la página.
        bool Listo { get; }

        // Un mensaje de la página: el JSON y la URL que lo mandó.
        event Action<string, string> MensajeRecibido;

        // Terminó de cargar la página: si salió bien, el código HTTP y el error.
        event Action<bool, int, string> NavegacionTerminada;

        // El proceso del navegador se cayó: el tipo de caída.
        event Action<string> ProcesoCaido;

        /// <summary>
        /// Returns a task rather than blocking; until Listo turns true, what Publicar sends may not
        /// reach the page.
        /// </summary>
        Task Iniciar(string carpetaDatos, string url);

        void Recargar(string url);

        // Lo que el plugin le dice a la página.
        void Publicar(string json);
    }
}
