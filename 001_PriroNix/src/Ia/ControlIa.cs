using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriroNix.UI;
using Autodesk.Revit.UI;

namespace PriroNix.Ia
{
    /// <summary>Traduce los mensajes del panel de la IA hacia el motor.</summary>
    internal static class ControlIa
    {
        /// <summary>
        /// Created on the first Atender with that call's publicar and kept afterwards. Later
        /// publicar values reach only _publicar, not the conversation.
        /// </summary>
        private static Conversacion _charla;
        /// <summary>
        /// Set before the first await in Instalar and cleared in its finally, so a second
        /// "ia-instalar" is refused while one runs.
        /// </summary>
        private static bool _instalando;
        /// <summary>
        /// The pending sign-in process. While it is alive, new "ia-login" requests are ignored and
        /// "ia-login-abrir" is allowed.
        /// </summary>
        private static Process _login;
        private static string _loginUrl; // mientras dura el inicio de sesión, para que el panel pueda pedir "Abrir de nuevo"
        /// <summary>
        /// No-op until the first Atender. PedirAprobacion before that publishes nothing, waits out
        /// its timeout and returns false.
        /// </summary>
        private static Action<string> _publicar = _ => { };

        internal static CapturaVista Captura;
        /// <summary>
        /// The decision is a one-element array because the tuple is copied out of the dictionary.
        /// Writing into the shared array is what the waiting thread sees.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (ManualResetEventSlim evento, bool[] decision)> _pendientes = new();
        /// <summary>
        /// Shared status query; read and replaced only under _candadoEstado.
        /// </summary>
        private static Task<string> _estadoEnCurso;
        private static readonly object _candadoEstado = new();

        /// <summary>
        /// Modal dialog on the Revit window. Only the "si" button counts; any other way of closing
        /// it means no.
        /// </summary>
        private static bool ConfirmarInstalacion(Motor m)
        {
            string origen = m.Clase == ClaseMotor.Claude ? "el instalador oficial de Anthropic (claude.ai/install.ps1)"
                : $"el registro oficial de npm (paquete {m.Paquete}), versión publicada hace {Motores.DiasDeEspera} días o más";
            var respuesta = MaqAviso.Info("ECOS-IA", "Instalar " + m.Nombre)
                .ConMensaje($"ECOS-IA va a instalar {m.Nombre} desde {origen}, solo para tu usuario y sin permisos de administrador."
                    + (m.Clase != ClaseMotor.Claude && Motores.Node() == null ? "\n\nTambién descargará Node.js oficial (nodejs.org), verificado con su firma SHA-256." : "")
                    + "\n\nLuego iniciarás sesión con tu propia cuenta de " + m.Nombre + ". Lo que la IA lea de tu modelo se envía a su empresa.")
                .ConBoton("Instalar", "si", true)
                .ConBoton("Cancelar", "no", false)
                .Ver(App.VentanaRevit);
            return respuesta == "si";
        }

        /// <summary>La IA quiere tocar el modelo y tiene activada la aprobación (segunda capa). Bloquea el hilo de la IA hasta que el usuario decida en el panel.</summary>
        public static bool PedirAprobacion(string herramienta, string argumentos)
        {
            // "N" gives 32 hex digits without hyphens; the panel echoes it back in "ia-aprobar".
            string id = Guid.NewGuid().ToString("N");
            var pendiente = (evento: new ManualResetEventSlim(false), decision: new bool[1]);
            _pendientes[id] = pendiente;
            // The entry is removed whatever happens, so an "ia-aprobar" that arrives after the
            // timeout finds nothing and is ignored.
            try
            {
                // The detail is cut to 800 characters plus an ellipsis, and null passes as null. A
                // timeout and a missing answer both count as denied.
                _publicar(new JObject { ["tipo"] = "ia-confirmar", ["id"] = id, ["herramienta"] = herramienta,
                    ["detalle"] = argumentos != null && argumentos.Length > 800 ? argumentos.Substring(0, 800) + "…" : argumentos }.ToString(Formatting.None));
                // Generoso: el tiempo que tarde el usuario en mirar el panel cuenta como espera.
                return pendiente.evento.Wait(TimeSpan.FromMinutes(3)) && pendiente.decision[0];
            }
            finally { _pendientes.TryRemove(id, out _); }
        }

        /// <summary>
        /// Ordinal prefix test; null is never an AI message.
        /// </summary>
        public static bool EsMensajeIa(string tipo) => tipo != null && tipo.StartsWith("ia-", StringComparison.Ordinal);

        public static void Atender(Dictionary<string, object> msg, Action<string> publicar)
        {
            string tipo = Json.Txt(msg, "tipo");
            // Refreshed on every message, so approval requests go to the latest sink.
            _publicar = publicar;
            if (_charla == null) _charla = new Conversacion(publicar);

            switch (tipo)
            {
                case "ia-estado":
                    EnviarEstado(publicar);
                    break;
                case "ia-escritura":
                    IaHost.Escritura = Json.Bool(msg, "activo");
                    EnviarEstado(publicar);
                    break;
                case "ia-confirmar-cambios":
                    IaHost.Confirmar = Json.Bool(msg, "activo");
                    EnviarEstado(publicar);
                    break;
                case "ia-aprobar":
                    // Unknown or expired ids are dropped. The decision is written before Set, so
                    // the woken thread reads it.
                    if (_pendientes.TryGetValue(Json.Txt(msg, "id") ?? "", out var pendiente))
                    {
                        pendiente.decision[0] = Json.Bool(msg, "ok");
                        pendiente.evento.Set();
                    }
                    break;

                case "ia-instalar":
                    var motorInstalar = Motores.Por(Json.Txt(msg, "motor"));
                    if (motorInstalar == null) break;
                    // Checked before the confirmation dialog, so a repeated click gets a reply
                    // instead of a second dialog.
                    if (_instalando)
                    {
                        publicar(Json.Objeto(("tipo", "ia-instalado"), ("motor", motorInstalar.Id), ("ok", false), ("mensaje", "Ya hay una instalación en curso.")));
                        break;
                    }
                    if (!ConfirmarInstalacion(motorInstalar))
                    {
                        publicar(Json.Objeto(("tipo", "ia-instalado"), ("motor", motorInstalar.Id), ("ok", false), ("mensaje", "Instalación cancelada.")));
                        break;
                    }
                    // Not awaited: Instalar catches its own errors and always ends with
                    // "ia-instalado".
                    _ = Instalar(motorInstalar, publicar);
                    break;

                case "ia-login":
                    var motor = Motores.Por(Json.Txt(msg, "motor"));
                    if (motor == null) break;
                    if (_login != null && !_login.HasExited) break; // ya hay uno esperando; el panel lo refleja con ia-login
                    bool cambiar = Json.Bool(msg, "cambiar");
                    Task.Run(() =>
                    {
                        try
                        {
                            // Cleared first, so "Abrir de nuevo" never reopens the address of an
                            // earlier sign-in.
                            _loginUrl = null;
                            if (cambiar) Motores.CerrarSesion(motor);
                            var proc = Motores.AbrirInicioSesion(motor, url =>
                            {
                                _loginUrl = url; // recordado para "Abrir de nuevo", por si el navegador no se abre
                                publicar(Json.Objeto(("tipo", "ia-login"), ("motor", motor.Id), ("estado", "navegador")));
                            });
                            _login = proc;
                            // A null process is reported as not installed, with code "instalar".
                            if (proc == null)
                            {
                                publicar(Json.Objeto(("tipo", "ia-fin"), ("ok", false), ("codigo", "instalar"),
                                    ("mensaje", motor.Nombre + " no está instalado.")));
                                return;
                            }
                            publicar(Json.Objeto(("tipo", "ia-login"), ("motor", motor.Id), ("estado", "abriendo")));

                            // Da tiempo a iniciar sesión, pero no bloquea el panel de forma indefinida.
                            bool terminado = false;
                            // An exception here leaves terminado false, so the process goes
                            // through Matar like a timeout.
                            try { terminado = proc.WaitForExit(5 * 60 * 1000); } catch { /* ya cerrado */ }
                            if (!terminado) Motores.Matar(proc);
                            int codigo = -1;
                            // The exit code is only read after a real exit. Otherwise it stays -1
                            // and the result is not ok.
                            try { if (terminado) codigo = proc.ExitCode; } catch { }
                            _loginUrl = null;

                            publicar(Json.Objeto(("tipo", "ia-login"), ("motor", motor.Id), ("estado", "fin"),
                                ("ok", codigo == 0), ("mensaje", terminado ? "" : "Se canceló el inicio de sesión (pasaron 5 minutos).")));
                            _ = EnviarEstado(publicar);
                        }
                        catch (Exception ex)
                        {
                            publicar(Json.Objeto(("tipo", "ia-fin"), ("ok", false), ("codigo", "otro"),
                                ("mensaje", "No se pudo abrir el inicio de sesión: " + ex.Message)));
                        }
                    });
                    break;

                case "ia-login-abrir":
                    // Reabre la misma dirección que ya abrió Motores.AbrirInicioSesion, solo si es de inicio de sesión.
                    string url = _loginUrl;
                    // Only while the sign-in process is alive, and only for an address
                    // EsUrlDeInicio accepts.
                    if (url == null || _login == null || _login.HasExited) break;
                    if (!Motores.EsUrlDeInicio(url)) break;
                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                    catch (Exception ex) { Log.Escribir("[ECOS-IA] No se pudo abrir el navegador: " + ex.Message); }
                    break;

                case "ia-captura-vista":
                    // Foto de la vista activa en 2D y 3D, para que la IA pueda revisarla.
                    msg.TryGetValue("id", out var x);
                    // The request id is echoed unchanged, null included, so the panel can match
                    // the reply.
                    if (Captura == null)
                    {
                        publicar(Json.Objeto(("tipo", "ia-captura"), ("id", x), ("ok", false), ("mensaje", "Actualiza PRIRONIX para tomar fotos de la vista.")));
                        break;
                    }
                    Captura.Pedir(x);
                    break;

                case "ia-cerrar-sesion":
                    var m = Motores.Por(Json.Txt(msg, "motor"));
                    if (m == null) break;
                    Task.Run(() => { Motores.CerrarSesion(m); EnviarEstado(publicar); });
                    break;

                case "ia-gemini-clave":
                    // Gemini: la clave se guarda aparte.
                    string clave = Json.Txt(msg, "clave");
                    // Saved off the calling thread. A null error means success, and the status is
                    // refreshed afterwards either way.
                    Task.Run(() =>
                    {
                        string error = Motores.GuardarClaveGemini(clave);
                        publicar(Json.Objeto(("tipo", "ia-gemini-clave"), ("ok", error == null), ("mensaje", error)));
                        EnviarEstado(publicar);
                    });
                    break;

                case "plugin-actualizar":
                    // Abre en el navegador la descarga de la última versión de PRIRONIX.
                    try { Process.Start(new ProcessStartInfo("https://descargas.example/descargas/PRIRONIX-Setup.exe") { UseShellExecute = true }); }
                    catch (Exception ex) { Log.Escribir("[ECOS-IA] No se pudo abrir la descarga: " + ex.Message); }
                    break;

                case "ia-login-cancelar":
                    Motores.Matar(_login);
                    break;

                case "ia-enviar":
                    var motorEnviar = Motores.Por(Json.Txt(msg, "motor"));
                    if (motorEnviar == null) break;
                    if (!IaHost.Disponible)
                    {
                        publicar(Json.Objeto(("tipo", "ia-fin"), ("ok", false), ("codigo", "revit"),
                            ("mensaje", "ECOS-IA necesita Revit 2025 o superior para trabajar en el modelo.")));
                        break;
                    }
                    string texto = Json.Txt(msg, "texto");
                    // Runs on the pool; Conversacion itself refuses a second message while one is
                    // in progress.
                    Task.Run(() => _charla.Enviar(motorEnviar, texto));
                    break;

                case "ia-parar":
                    Task.Run(() => _charla.Parar());
                    break;

                case "ia-nueva":
                    var motorNueva = Motores.Por(Json.Txt(msg, "motor"));
                    // A null engine makes Nueva clear the sessions of every engine.
                    Task.Run(() => _charla.Nueva(motorNueva));
                    break;
            }
        }

        // Los clics rápidos de "Instalar" lanzaban un estado por cada uno: cada uno disparaba 3 comandos de
        // PowerShell y los 3 acababan escribiendo el mismo %LOCALAPPDATA%\PRIRONIX\ia-estado.json a la vez. PowerShell
        // con -p lo abre en FileMode.Create con compartición Read, así que el bloqueo de la escritura no se compartía con
        // nadie y las demás reventaban con IOException "está siendo utilizado por otro proceso". El panel se quedaba en
        // "Cargando estado… 0%". Aquí se comparte un único viaje en curso a PowerShell. lock y no SemaphoreSlim:
        // esto no hace await mientras lo sostiene.
        private static async Task EnviarEstado(Action<string> publicar)
        {
            // Three fast calls while one query runs all await the same task: one EstadoJson run,
            // three identical publishes.
            Task<string> viaje;
            lock (_candadoEstado)
            {
                // A completed task, faulted ones included, is replaced, so a failed query is
                // retried on the next call.
                if (_estadoEnCurso == null || _estadoEnCurso.IsCompleted)
                    _estadoEnCurso = Task.Run(Motores.EstadoJson);
                viaje = _estadoEnCurso;
            }
            // Errors are logged, not thrown, since most callers discard the returned task.
            try { publicar(await viaje.ConfigureAwait(false)); }
            catch (Exception ex) { Log.Escribir("[ECOS-IA] Estado: " + ex.Message); }
        }

        private static async Task Instalar(Motor m, Action<string> publicar)
        {
            // Assigned before the first await, so it is already true when Atender returns.
            _instalando = true;
            try
            {
                // For example, lines reporting 40 and then -1 both publish 40.
                int ultimoPct = 0; // se conserva el último si la línea no trae porcentaje
                string error = await Motores.Instalar(m, (texto, pct) =>
                {
                    if (pct >= 0)
                        ultimoPct = pct;
                    // Blank lines still update the percentage but publish nothing. Published text
                    // is cut to 200 characters.
                    if (string.IsNullOrWhiteSpace(texto)) return;
                    publicar(new JObject { ["tipo"] = "ia-progreso", ["motor"] = m.Id,
                        ["texto"] = texto.Length > 200 ? texto.Substring(0, 200) : texto, ["pct"] = ultimoPct }.ToString(Formatting.None));
                }).ConfigureAwait(false);

                Log.Escribir("[ECOS-IA] Instalar " + m.Nombre + ": " + (error ?? "listo"));
                publicar(Json.Objeto(("tipo", "ia-instalado"), ("motor", m.Id), ("ok", error == null),
                    ("mensaje", error ?? m.Nombre + " quedó instalado y actualizado.")));
            }
            catch (Exception ex)
            {
                publicar(Json.Objeto(("tipo", "ia-instalado"), ("motor", m.Id), ("ok", false), ("mensaje", ex.Message)));
            }
            finally
            {
                _instalando = false;
                // Runs before EnviarEstado, so the status that follows is queried after the
                // install.
                Motores.OlvidarCache();
                await EnviarEstado(publicar).ConfigureAwait(false);
            }
        }
    }
}
