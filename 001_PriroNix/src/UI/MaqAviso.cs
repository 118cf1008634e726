/*
 * Builds a borderless WPF card that reports an operation's outcome, set up through chained calls
 * and then shown either as a blocking dialog or as a non-blocking toast. A factory or Crear fixes
 * the state type. ConBadge, ConMensaje, ConRuta, ConPista and ConBoton fill private fields and
 * return the same instance. Ver or Mostrar then sets the window properties, calls Construir once
 * to turn those fields into a visual tree, and shows the window, so all content must be set before
 * either call. A button click stores its key in _resultado and closes the window, and Ver returns
 * that key once ShowDialog ends.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PriroNix.UI
{
    /// <summary>
    /// Ventana de aviso de PRIRONIX: informa el resultado de una operación sin emojis,
    /// con icono por estado, título, badge opcional, mensaje, ruta a copiar en caja
    /// monoespaciada, pista de recorrido y botones con clave.
    ///   — Modal (Ver): se abre sobre la ventana de Revit y devuelve la clave pulsada.
    ///   — No modal (Mostrar): esquina de la pantalla, encima de todo y con auto-cierre.
    /// Tarjeta #FFFFFF borde #E6EBF2 con sombra suave.
    /// </summary>
    public class MaqAviso : Window
    {
        /// <summary>Color principal e icono por estado.</summary>
        private static Tema TemaDe(AvisoTipo t)
        {
            // Resolves the palette and glyph for a state; Exito and Celeste share the same glyph
            // and differ only in their colours.
            switch (t)
            {
                case AvisoTipo.Exito:
                    return new Tema { Main = "#16A34A", Grad2 = "#22C55E", Tint = "#DCFCE7",
                        Glyph = "M20 6L9 17l-5-5" };
                case AvisoTipo.Advertencia:
                    return new Tema { Main = "#D97706", Grad2 = "#F59E0B", Tint = "#FEF3C7",
                        Glyph = "M10.3 3.9L1.8 18a2 2 0 001.7 3h17a2 2 0 001.7-3L13.7 3.9a2 2 0 00-3.4 0zM12 9v4M12 17h.01" };
                case AvisoTipo.Error:
                    return new Tema { Main = "#DC2626", Grad2 = "#EF4444", Tint = "#FEE2E2",
                        Glyph = "M18 6L6 18M6 6l12 12" };
                case AvisoTipo.Celeste:
                    return new Tema { Main = "#0284C7", Grad2 = "#38BDF8", Tint = "#E0F2FE",
                        Glyph = "M20 6L9 17l-5-5" };
                // Catches Info and also any enum value not listed above, so an unexpected
                // AvisoTipo still renders with this palette instead of failing.
                default: // Info
                    return new Tema { Main = "#2563EB", Grad2 = "#3B82F6", Tint = "#DBEAFE",
                        Glyph = "M12 8h.01M11 12h1v4h1" };
            }
        }

        /// <summary>
        /// Read only inside Construir, so the palette is chosen when the window is shown, not when
        /// it is created.
        /// </summary>
        private readonly AvisoTipo _tipo;
        /// <summary>
        /// A null section becomes "Aviso", which Construir appends after the "PRIRONIX — " prefix
        /// in the header.
        /// </summary>
        private readonly string _seccion;
        private readonly string _titulo;
        /// <summary>
        /// These content fields start as empty strings, and their setters turn null into "", so
        /// Construir's IsNullOrEmpty checks decide whether each optional element appears.
        /// </summary>
        private string _badge = "";
        private string _mensaje = "";
        private string _ruta = "";
        /// <summary>
        /// Starts as an empty array, never null, so Construir can test _pista.Length directly.
        /// </summary>
        private string[] _pista = Array.Empty<string>();
        /// <summary>
        /// Buttons keep insertion order, and Construir renders them left to right in that order.
        /// Duplicate keys are allowed, but the caller then cannot tell which of them was pressed.
        /// </summary>
        private readonly List<(string Texto, string Clave, bool Primario)> _botones = new List<(string, string, bool)>();
        /// <summary>
        /// Stays empty unless a button sets it, so closing through the header ✕, the timer or any
        /// other path makes Ver return "".
        /// </summary>
        private string _resultado = "";

        /// <summary>
        /// Private, so instances only come from the factories; a null title becomes "" and renders
        /// as an empty bold line.
        /// </summary>
        private MaqAviso(AvisoTipo tipo, string seccion, string titulo)
        {
            _tipo = tipo;
            _seccion = seccion ?? "Aviso";
            _titulo = titulo ?? "";
        }

        // ---- Fábricas ----
        public static MaqAviso Crear(AvisoTipo tipo, string seccion, string titulo)
            => new MaqAviso(tipo, seccion, titulo);
        /// <summary>
        /// Shorthands for Crear that differ only in the fixed AvisoTipo.
        /// </summary>
        public static MaqAviso Exito(string seccion, string titulo) => new MaqAviso(AvisoTipo.Exito, seccion, titulo);
        public static MaqAviso Advertencia(string seccion, string titulo) => new MaqAviso(AvisoTipo.Advertencia, seccion, titulo);
        public static MaqAviso Error(string seccion, string titulo) => new MaqAviso(AvisoTipo.Error, seccion, titulo);
        public static MaqAviso Info(string seccion, string titulo) => new MaqAviso(AvisoTipo.Info, seccion, titulo);
        public static MaqAviso Celeste(string seccion, string titulo) => new MaqAviso(AvisoTipo.Celeste, seccion, titulo);

        // ---- Contenido ----
        public MaqAviso ConBadge(string t) { _badge = t ?? ""; return this; }
        /// <summary>
        /// Null becomes "", which makes Construir omit the message block entirely.
        /// </summary>
        public MaqAviso ConMensaje(string t) { _mensaje = t ?? ""; return this; }
        /// <summary>Ruta de archivo a mostrar (monoespaciada, con botón "Copiar").</summary>
        public MaqAviso ConRuta(string ruta) { _ruta = ruta ?? ""; return this; }
        /// <summary>Pista de recorrido en Revit, un paso por elemento.</summary>
        public MaqAviso ConPista(params string[] pasos) { _pista = pasos ?? Array.Empty<string>(); return this; }
        /// <summary>
        /// Texts and keys are stored as given; a null key makes Ver return null, and AnchoNecesario
        /// treats a null text as zero characters.
        /// </summary>
        public MaqAviso ConBoton(string texto, string clave, bool primario = false)
        {
            _botones.Add((texto, clave, primario));
            return this;
        }

        /// <summary>
        /// VER MODAL: se abre sobre la ventana de Revit, sin bordes y con fondo
        /// transparente; la sombra la aporta la tarjeta.
        /// Devuelve la clave del botón pulsado.
        /// </summary>
        public string Ver(Window owner)
        {
            // With no buttons configured, a single primary "ok" button is added. It must happen
            // before AnchoNecesario and Construir so that both the width estimate and the card
            // include it.
            if (_botones.Count == 0) _botones.Add(("Aceptar", "ok", true));

            // WPF only accepts AllowsTransparency when WindowStyle is None, so the two settings
            // must stay together. With a transparent background, the rounded card and its shadow
            // form the whole visible shape.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
            // Reserves room for the button row from the estimate, so buttons do not wrap as soon
            // as the text is short.
            MinWidth = AnchoNecesario();
            ShowInTaskbar = false;
            // Centres on the owner when there is one; otherwise on the screen.
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            if (owner != null) Owner = owner;
            // Built only now, after the default button is added, so that button is part of the
            // rendered card.
            Content = Construir();
            // Blocks until the window closes. A closed WPF window cannot be shown again, so each
            // MaqAviso instance is single-use.
            ShowDialog();
            return _resultado;
        }

        /// <summary>Ver modal sin ventana dueña (el instalador): centrado en la pantalla.</summary>
        public string Ver() => Ver(null as Window);

        /// <summary>Ver modal usando el HWND de la ventana de Revit (cuando no hay WPF Window owner).</summary>
        public string Ver(IntPtr ownerHwnd)
        {
            // Sets a native owner handle for a host that has no WPF Window; the following Ver call
            // still receives null and therefore centres on the screen, not on the host.
            if (ownerHwnd != IntPtr.Zero)
                new System.Windows.Interop.WindowInteropHelper(this).Owner = ownerHwnd;
            return Ver(null as Window);
        }

        /// <summary>
        /// MOSTRAR SIN BLOQUEAR: esquina inferior derecha (o centro si se pide), siempre
        /// encima (Topmost, sin activar), con auto-cierre a los
        /// <paramref name="segundos"/>.
        /// </summary>
        public void Mostrar(int segundos = 12, bool centrado = false)
        {
            // The toast's default button uses the label "Entendido" where the modal uses
            // "Aceptar", with the same "ok" key.
            if (_botones.Count == 0) _botones.Add(("Entendido", "ok", true));

            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
            MinWidth = AnchoNecesario();
            ShowInTaskbar = false;
            // Together with Topmost, this keeps the toast above other windows without taking
            // keyboard focus from the window the user is working in.
            ShowActivated = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Posición de arranque FUERA de pantalla: evita un parpadeo arriba-izquierda al
            // mostrar una ventana sin activar y fijar sus coordenadas a mano.
            Left = -10000;
            Top = -10000;
            Content = Construir();

            // With SizeToContent, the real size is known only after layout, so the window is
            // positioned here and again whenever its size changes.
            SizeChanged += (s, e) =>
            {
                // Layout ya calculado: fijar la posición según el tamaño real de la ventana.
                var wa = SystemParameters.WorkArea;
                // Example: work area 0–1920 by 0–1040 and a 476×220 window gives Left = 1920 − 476
                // − 8 = 1436 and Top = 1040 − 220 − 8 = 812. Centred, it gives Left = (1920 − 476)
                // / 2 = 722 and Top = (1040 − 220) / 2 = 410.
                Left = centrado ? wa.Left + (wa.Width - ActualWidth) / 2 : wa.Right - ActualWidth - 8;
                Top = centrado ? wa.Top + (wa.Height - ActualHeight) / 2 : wa.Bottom - ActualHeight - 8;
            };

            // Returns immediately, so Mostrar offers no way to read the pressed key.
            Show();

            // Zero or a negative value disables auto-close, and the toast stays until a button or
            // the ✕ closes it.
            if (segundos > 0)
            {
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(segundos) };
                // Stopping first makes the tick fire only once. Any exception from Close is
                // swallowed, because a button may already have closed the window.
                t.Tick += (s, e) => { t.Stop(); try { Close(); } catch { /* ya cerrada */ } };
                t.Start();
            }
        }

        /// <summary>
        /// Each button counts as max(112, 40 + chars × 8.2) plus its 10 margin, matching Boton's
        /// MinWidth and left margin. The total plus 80 is clamped to 440–820. Example: one
        /// "Aceptar" (7 chars → 97.4 → 112) gives 80 + 122 = 202, clamped up to 440. Four short
        /// buttons give 80 + 4 × 122 = 568.
        /// </summary>
        private double AnchoNecesario()
        {
            double suma = 0;
            foreach (var b in _botones)
                suma += Math.Max(112, 40 + (b.Texto ?? "").Length * 8.2) + 10;
            return Math.Min(820, Math.Max(440, 80 + suma));
        }

        // =============================================================
        //  Construcción del contenido (tarjeta)
        // =============================================================
        private UIElement Construir()
        {
            // Resolved once and passed to the breadcrumb and buttons, so every element of the card
            // shares one palette.
            var tema = TemaDe(_tipo);

            var tarjeta = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(16),
                BorderBrush = Br("#E6EBF2"), BorderThickness = new Thickness(1),
                Margin = new Thickness(18),      // margen transparente para ver la sombra
                Padding = new Thickness(22, 18, 22, 20),
                MaxWidth = 860
            };
            // The shadow sits on the card, not the window, because the window is transparent; the
            // card's 18 margin gives it room to show.
            tarjeta.Effect = new DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString("#334155"),
                BlurRadius = 28, ShadowDepth = 6, Opacity = 0.22
            };

            var col = new StackPanel();

            // ---- Cabecera: marca PRIRONIX + sección · X ----
            var cabecera = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            // The star column lets the section text take the spare width and pushes the ✕ to the
            // right edge.
            cabecera.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cabecera.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var marca = new TextBlock
            {
                Text = "PRIRONIX — " + _seccion,
                FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = Br("#94A3B8"), VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(marca, 0);
            cabecera.Children.Add(marca);
            var cerrar = new TextBlock
            {
                Text = "✕", FontSize = 15, Foreground = Br("#94A3B8"),
                Padding = new Thickness(6, 2, 2, 2), Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Marking the event handled stops it from reaching the header's drag handler, and the
            // empty result signals that no button was chosen.
            cerrar.MouseLeftButtonDown += (s, e) => { e.Handled = true; _resultado = ""; Close(); };
            Grid.SetColumn(cerrar, 1);
            cabecera.Children.Add(cerrar);
            // DragMove throws unless the left button is down, so the state check guards it; the
            // whole header acts as a drag handle for the borderless window.
            cabecera.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
            col.Children.Add(cabecera);

            // ---- Bloque central: icono + título + badge + mensaje ----
            var bloque = new Grid();
            // The icon column sizes to its 54-wide box, and the text column takes the remaining
            // width.
            bloque.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bloque.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Caja tintada de 54px + burbuja de 40 con gradiente.
            var cajaIcono = new Border
            {
                Width = 54, Height = 54, CornerRadius = new CornerRadius(16),
                Background = Br(tema.Tint), VerticalAlignment = VerticalAlignment.Top
            };
            // A circle of 40 with radius 20, filled top to bottom from Main to Grad2, centred in
            // the tinted 54 box, with a white glyph at 22.
            var burbuja = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Background = Grad(tema.Main, tema.Grad2),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Child = Icono(tema.Glyph, "#FFFFFF", 22)
            };
            cajaIcono.Child = burbuja;
            Grid.SetColumn(cajaIcono, 0);
            bloque.Children.Add(cajaIcono);

            // This 14 margin plus the 54 icon box gives the 68 left offset that CajaRuta and
            // Breadcrumb use to align under the text.
            var textos = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var filaTitulo = new StackPanel { Orientation = Orientation.Horizontal };
            filaTitulo.Children.Add(new TextBlock
            {
                Text = _titulo, FontSize = 16.5, FontWeight = FontWeights.Bold,
                Foreground = Br("#1E293B"), VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            // The badge pill is drawn beside the title only when text was set.
            if (!string.IsNullOrEmpty(_badge))
            {
                var badge = new Border
                {
                    Background = Br(tema.Tint), CornerRadius = new CornerRadius(9),
                    Margin = new Thickness(9, 1, 0, 0), Padding = new Thickness(9, 2, 9, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = _badge, FontSize = 10.5, FontWeight = FontWeights.Bold,
                        Foreground = Br(tema.Main)
                    }
                };
                filaTitulo.Children.Add(badge);
            }
            textos.Children.Add(filaTitulo);
            // MaxWidth 520 caps the message's line length, so long messages wrap instead of
            // widening the card up to its 860 limit.
            if (!string.IsNullOrEmpty(_mensaje))
            {
                textos.Children.Add(new TextBlock
                {
                    Text = _mensaje, FontSize = 12.5, Foreground = Br("#64748B"),
                    Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap,
                    LineHeight = 18, MaxWidth = 520,
                    HorizontalAlignment = HorizontalAlignment.Left
                });
            }
            Grid.SetColumn(textos, 1);
            bloque.Children.Add(textos);
            col.Children.Add(bloque);

            // ---- Ruta a copiar (monoespaciada) ----
            if (!string.IsNullOrEmpty(_ruta))
                col.Children.Add(CajaRuta(_ruta));

            // ---- Pista de recorrido ----
            if (_pista.Length > 0)
                col.Children.Add(Breadcrumb(tema));

            // ---- Botones (derecha): primario a la derecha ----
            var filaBotones = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // Buttons appear in the order ConBoton added them, so a primary button sits on the
            // right only if it was added last. The right-aligned WrapPanel moves overflowing
            // buttons onto a new line.
            foreach (var b in _botones)
                filaBotones.Children.Add(Boton(b.Texto, b.Clave, b.Primario, tema));
            col.Children.Add(filaBotones);

            tarjeta.Child = col;
            return tarjeta;
        }

        /// <summary>
        /// Three columns: a fixed icon, the path text, which takes the free width and wraps, and a
        /// fixed copy button.
        /// </summary>
        private UIElement CajaRuta(string ruta)
        {
            var fila = new Grid();
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var ico = Icono("M14 3H6a2 2 0 00-2 2v14a2 2 0 002 2h12a2 2 0 002-2V9zM14 3v6h6", "#94A3B8", 16);
            ico.VerticalAlignment = VerticalAlignment.Top;
            ico.Margin = new Thickness(0, 1, 8, 0);
            Grid.SetColumn(ico, 0);
            fila.Children.Add(ico);

            var txt = new TextBlock
            {
                Text = ruta,
                FontFamily = new FontFamily("Consolas, Cascadia Mono, Courier New"),
                FontSize = 11, Foreground = Br("#475569"),
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(txt, 1);
            fila.Children.Add(txt);

            var copiar = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
                Background = Brushes.White, BorderBrush = Br("#E2E7ED"), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 0, 0, 0),
                Child = Icono("M9 9h9v9H9zM5 15V6h9", "#64748B", 14),
                ToolTip = "Copiar ruta"
            };
            copiar.MouseLeftButtonUp += (s, e) =>
            {
                // Setting the clipboard can throw when another process holds it. The tooltip
                // changes to "¡Copiado!" only when the copy succeeds, and a failure is ignored.
                try { Clipboard.SetText(ruta); copiar.ToolTip = "¡Copiado!"; }
                catch { /* portapapeles ocupado: no crítico */ }
            };
            Grid.SetColumn(copiar, 2);
            fila.Children.Add(copiar);

            // The 68 left margin is the icon box (54) plus the text offset (14), so the box lines
            // up under the title.
            return new Border
            {
                Background = Br("#F1F5F9"), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10, 10, 10),
                Margin = new Thickness(68, 12, 0, 0),   // alineado bajo el icono (54+14)
                Child = fila
            };
        }

        /// <summary>
        /// Called only when _pista has steps. It lays out an info icon, a fixed label, and one
        /// tinted chip per step in a WrapPanel that wraps long trails.
        /// </summary>
        private UIElement Breadcrumb(Tema tema)
        {
            var fila = new WrapPanel { Margin = new Thickness(68, 12, 0, 0) };
            var info = Icono("M12 3a9 9 0 100 18 9 9 0 000-18M12 8h.01M11 12h1v4h1", tema.Main, 15);
            info.Margin = new Thickness(0, 0, 8, 0);
            info.VerticalAlignment = VerticalAlignment.Center;
            fila.Children.Add(info);
            fila.Children.Add(new TextBlock
            {
                Text = "Para verlo en Revit:", FontSize = 11.5, Foreground = Br("#64748B"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
            });
            for (int i = 0; i < _pista.Length; i++)
            {
                fila.Children.Add(new Border
                {
                    Background = Br(tema.Tint), CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 2, 0, 2),
                    Child = new TextBlock
                    {
                        Text = _pista[i], FontSize = 11, FontWeight = FontWeights.SemiBold,
                        Foreground = Br(tema.Main)
                    }
                });
                // Separators go only between chips. Three steps give three chips and two "›"
                // marks, and a single step gives none.
                if (i < _pista.Length - 1)
                {
                    fila.Children.Add(new TextBlock
                    {
                        Text = "›", FontSize = 13, Foreground = Br("#94A3B8"),
                        Margin = new Thickness(6, 1, 6, 0), VerticalAlignment = VerticalAlignment.Center
                    });
                }
            }
            return fila;
        }

        /// <summary>
        /// A primary button gets the gradient with white text; any other button gets a white fill,
        /// grey text and a 1-wide grey border.
        /// </summary>
        private UIElement Boton(string texto, string clave, bool primario, Tema tema)
        {
            Brush fondo, tinta;
            Brush borde = Brushes.Transparent;
            double grosor = 0;
            if (primario) { fondo = Grad(tema.Main, tema.Grad2); tinta = Brushes.White; }
            else { fondo = Brushes.White; tinta = Br("#475569"); borde = Br("#D8DEE6"); grosor = 1; }

            var boton = new Border
            {
                Background = fondo, CornerRadius = new CornerRadius(10),
                BorderBrush = borde, BorderThickness = new Thickness(grosor),
                Height = 44, MinWidth = 112, Margin = new Thickness(10, 8, 0, 0),
                Cursor = Cursors.Hand, Padding = new Thickness(18, 0, 18, 0),
                Child = new TextBlock
                {
                    Text = texto, Foreground = tinta, FontWeight = FontWeights.Bold,
                    FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // A slight opacity drop serves as the hover feedback, since the button is a Border and
            // has no built-in states.
            boton.MouseEnter += (s, e) => boton.Opacity = 0.92;
            boton.MouseLeave += (s, e) => boton.Opacity = 1;
            // Storing the key before Close matters: ShowDialog returns during Close, and Ver then
            // reads _resultado.
            boton.MouseLeftButtonUp += (s, e) => { _resultado = clave; Close(); };
            return boton;
        }

        // =============================================================
        //  Helpers de pintura
        // =============================================================
        private static SolidColorBrush Br(string hex)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        /// <summary>
        /// Runs vertically, from c1 at the top to c2 at the bottom.
        /// </summary>
        private static LinearGradientBrush Grad(string c1, string c2)
        {
            var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(c1), 0));
            g.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(c2), 1));
            return g;
        }

        /// <summary>
        /// Stretch.Uniform scales the path into a size × size square whatever its coordinate range.
        /// The path has no Fill, so only the rounded 2-wide stroke is drawn.
        /// </summary>
        private static Path Icono(string d, string colorHex, double size) => new Path
        {
            Data = Geometry.Parse(d),
            Stroke = Br(colorHex), StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, Stretch = Stretch.Uniform,
            Width = size, Height = size,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };

        /// <summary>
        /// Main and Grad2 are the gradient pair and accent colour; Tint fills the icon box, badge
        /// and chips; Glyph is path data for Icono.
        /// </summary>
        private struct Tema { public string Main, Grad2, Tint, Glyph; }
    }
}
