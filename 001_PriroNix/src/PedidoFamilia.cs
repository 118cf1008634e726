namespace PriroNix
{
    /// <summary>Qué hacer con lo que bajó de BelvoFen.</summary>
    internal enum AccionPedido
    {
        /// <summary>Cargar la familia (.rfa) en el proyecto activo.</summary>
        CargarFamilia,
        /// <summary>Crear un proyecto con la plantilla (.rte) y abrirlo.</summary>
        NuevoProyecto,
        /// <summary>Crear una familia con la plantilla de familia (.rft) y abrirla.</summary>
        NuevaFamilia,
    }

    /// <summary>Un pedido de la página, ya descargado, que espera el hilo de Revit.</summary>
    internal sealed class PedidoFamilia
    {
        /// <summary>El id que puso la página; vuelve tal cual en cada respuesta.</summary>
        public object Id { get; set; }
        /// <summary>
        /// Chosen in Puente.Preparar from the extension of the sanitized file name. A .rte only
        /// becomes NuevoProyecto when the page asked for a new project.
        /// </summary>
        public AccionPedido Accion { get; set; }
        /// <summary>
        /// Preparar never leaves this blank: an empty name falls back to the file name without its
        /// extension.
        /// </summary>
        public string Nombre { get; set; } = "";
        /// <summary>El archivo descargado (.rfa, .rte o .rft).</summary>
        public string Ruta { get; set; } = "";
        /// <summary>Después de cargarla, empezar a colocarla con el ratón.</summary>
        public bool Colocar { get; set; }
        /// <summary>La clase que informa BelvoFen (tipo de familia, clase o categoría), para el registro.</summary>
        public string Clase { get; set; } = "";
    }
}
