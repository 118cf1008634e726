// Parte del sustituto de la API de Revit: eventos externos, atendidos uno a uno en el hilo de la API.
using System.Collections.Concurrent;

namespace Autodesk.Revit.UI;

public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

public interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}

/// <summary>
/// Evento externo. <see cref="Raise"/> lo pone en cola y responde Accepted; un único hilo de la
/// API (que arranca con el primer Raise) ejecuta los manejadores de uno en uno con la
/// UIApplication que estaba en marcha al crear el evento, como hace el bucle ocioso de Revit.
/// </summary>
public class ExternalEvent : IDisposable
{
    static readonly BlockingCollection<ExternalEvent> Cola = new();
    static readonly object Cerrojo = new();
    static Thread _hiloApi;

    readonly IExternalEventHandler _manejador;
    readonly UIApplication _app;
    volatile bool _desechado;
    int _pendientes;

    ExternalEvent(IExternalEventHandler manejador, UIApplication app) { _manejador = manejador; _app = app; }

    public static ExternalEvent Create(IExternalEventHandler manejador) =>
        new ExternalEvent(manejador ?? throw new ArgumentNullException(nameof(manejador)), UIApplication.EnMarcha);

    /// <summary>
    /// Each Raise queues one more run here, even when the event is already waiting. Revit instead
    /// answers Pending and runs the handler once.
    /// </summary>
    public ExternalEventRequest Raise()
    {
        if (_desechado) return ExternalEventRequest.Denied;
        ArrancarHilo();
        Interlocked.Increment(ref _pendientes);
        Cola.Add(this);
        return ExternalEventRequest.Accepted;
    }

    public void Dispose() => _desechado = true;

    static void ArrancarHilo()
    {
        lock (Cerrojo)
        {
            if (_hiloApi != null) return;
            _hiloApi = new Thread(Atender) { IsBackground = true, Name = "Revit API" };
            _hiloApi.Start();
        }
    }

    static void Atender()
    {
        foreach (var ev in Cola.GetConsumingEnumerable())
        {
            Interlocked.Decrement(ref ev._pendientes);
            var app = ev._app ?? UIApplication.EnMarcha;
            if (ev._desechado || app == null) continue;
            try { ev._manejador.Execute(app); }
            catch (Exception) { /* Revit se traga la excepción de un manejador y sigue atendiendo */ }
        }
    }
}
