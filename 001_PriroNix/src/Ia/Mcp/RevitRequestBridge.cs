using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Autodesk.Revit.UI;

namespace PriroNix.Ia.Mcp
{
    /// <summary>
    /// Puente entre los hilos HTTP del servidor MCP y el hilo de la API de Revit.
    /// La API de Revit solo se puede tocar desde su propio hilo: cada petición se encola,
    /// se levanta el ExternalEvent y el hilo HTTP espera a que <see cref="Execute"/> la haya corrido.
    /// </summary>
    public sealed class RevitRequestBridge : IExternalEventHandler
    {
        /// <summary>Un trabajo pendiente: 0 = en cola, 1 = ejecutándose o hecho, 2 = abandonado por timeout.</summary>
        sealed class Peticion
        {
            public Func<UIApplication, object> Trabajo;
            public object Resultado;
            public Exception Error;
            public int Estado;
            public readonly ManualResetEventSlim Hecha = new ManualResetEventSlim(false);
        }

        readonly ConcurrentQueue<Peticion> _cola = new ConcurrentQueue<Peticion>();
        ExternalEvent _evento;

        /// <summary>El ExternalEvent creado con este mismo manejador.</summary>
        public void SetEvent(ExternalEvent evento) => _evento = evento;

        /// <summary>
        /// Corre <paramref name="trabajo"/> en el hilo de Revit y devuelve su resultado. Relanza la
        /// excepción del propio trabajo; si Revit no lo atiende a tiempo, lanza TimeoutException.
        /// </summary>
        public object Run(Func<UIApplication, object> trabajo, int timeoutMs)
        {
            var p = new Peticion { Trabajo = trabajo };
            _cola.Enqueue(p);
            var r = _evento.Raise();
            if (r != ExternalEventRequest.Accepted && r != ExternalEventRequest.Pending)
            {
                // Only a request still in the queue moves to abandoned, so a later Execute skips
                // it instead of running work whose caller has already had an error.
                Interlocked.CompareExchange(ref p.Estado, 2, 0);
                throw new InvalidOperationException("Revit no aceptó la petición (" + r + "). Inténtalo de nuevo.");
            }

            // The event is disposed once waiting ends. A late Set from Execute then throws
            // ObjectDisposedException, and Execute swallows it.
            using (p.Hecha)
            {
                if (!p.Hecha.Wait(timeoutMs))
                {
                    // Winning the swap from 0 means Execute never claimed the request and will
                    // skip it, so "nothing was done" holds. Losing means the work is running or
                    // has already finished.
                    bool sinEmpezar = Interlocked.CompareExchange(ref p.Estado, 2, 0) == 0;
                    throw new TimeoutException(sinEmpezar
                        ? "Revit no atendió la petición en " + timeoutMs / 1000 + " s: está ocupado (un diálogo abierto o un comando en curso). No se hizo nada; inténtalo de nuevo."
                        : "Revit no terminó la petición en " + timeoutMs / 1000 + " s. Sigue trabajando en ella: comprueba el modelo antes de repetirla.");
                }
            }
            // Capture keeps the work's original stack trace when the exception is rethrown on this
            // thread.
            if (p.Error != null) ExceptionDispatchInfo.Capture(p.Error).Throw();
            return p.Resultado;
        }

        /// <summary>En el hilo de Revit: corre todo lo que haya en cola, de uno en uno.</summary>
        public void Execute(UIApplication app)
        {
            while (_cola.TryDequeue(out var p))
            {
                // Only the thread that moves the state from 0 to 1 runs the work, so a timed-out
                // request never starts late.
                if (Interlocked.CompareExchange(ref p.Estado, 1, 0) != 0) continue; // abandonada por timeout
                try { p.Resultado = p.Trabajo(app); }
                catch (Exception ex) { p.Error = ex; }
                finally { try { p.Hecha.Set(); } catch (ObjectDisposedException) { } }
            }
        }

        public string GetName() => "ECOS-IA · peticiones MCP";
    }
}
