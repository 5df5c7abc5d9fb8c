using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelraRix;

/// <summary>
/// Tema oscuro: negro mate + verde lima, Segoe UI, un solo verde de señal.
/// </summary>
internal static class Theme
{
    // Paleta: una familia, un solo verde de señal; el error se lee rojo.
    internal static readonly Color Bg = Color.FromArgb(0x08, 0x09, 0x0A);
    internal static readonly Color Surface = Color.FromArgb(0x12, 0x14, 0x16);
    internal static readonly Color SurfaceHi = Color.FromArgb(0x1A, 0x1D, 0x1F);
    internal static readonly Color Line = Color.FromArgb(0x2C, 0x30, 0x33);
    internal static readonly Color Ink = Color.FromArgb(0xF0, 0xF0, 0xF4);
    internal static readonly Color Ink2 = Color.FromArgb(0x9E, 0x9E, 0xA8);
    internal static readonly Color Lime = Color.FromArgb(0xB5, 0xFF, 0x00);
    internal static readonly Color LimeDim = Color.FromArgb(0x8C, 0xC4, 0x00);
    internal static readonly Color Danger = Color.FromArgb(0xEF, 0x44, 0x44);
    /// <summary>Marca de las (i): permite que el recorrido del tema no las pinte como
    /// una etiqueta más.</summary>
    internal const string MarcaInfo = "sf-info";

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int atributo, ref int valor, int tam);

    internal static Font Title(float size) => new Font("Segoe UI", size, FontStyle.Bold);
    internal static Font Body(float size = 10f) => new Font("Segoe UI", size);

    /// <summary>Aplica el tema a un formulario y todo lo que pueda colgar debajo.</summary>
    internal static void Apply(Control root)
    {
        root.BackColor = Bg;
        root.ForeColor = Ink;
        if (root is Form f) BarraOscura(f);
        Walk(root);
    }

    /// <summary>Barra de título oscura, a juego con el resto de la app. Donde el atributo
    /// no existe la llamada no hace nada.</summary>
    private static void BarraOscura(Form f)
    {
        void aplicar()
        {
            try
            {
                // Modo oscuro del cromo: atributo 20; si falla, el 19 de versiones anteriores.
                int uno = 1;
                // A nonzero HRESULT from attribute 20 means that id is not known here, so the same
                // request is retried with 19; if both fail the title bar keeps the system colours.
                if (DwmSetWindowAttribute(f.Handle, 20, ref uno, 4) != 0) DwmSetWindowAttribute(f.Handle, 19, ref uno, 4);
            }
            catch (DllNotFoundException) { }      // sin DWM: nada que hacer
            catch (EntryPointNotFoundException) { }
        }

        // The attribute needs a real window handle. Reading f.Handle early would force its
        // creation, so a form without one yet waits for HandleCreated instead.
        if (f.IsHandleCreated) aplicar();
        else f.HandleCreated += (_, _) => aplicar();
    }

    private static void Walk(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            switch (c)
            {
                case Button b:
                    Secondary(b);
                    break;

                case TextBox t:
                    t.BackColor = Surface; t.ForeColor = Ink; t.BorderStyle = BorderStyle.FixedSingle;
                    break;

                case ComboBox cb:
                    // Lista pintada a mano para que no salga en blanco sobre el tema oscuro.
                    cb.FlatStyle = FlatStyle.Flat;
                    cb.BackColor = Surface; cb.ForeColor = Ink;
                    cb.DrawMode = DrawMode.OwnerDrawFixed;
                    // This handler is attached each time Walk reaches the combo, so calling Apply
                    // twice on the same form draws every item twice.
                    cb.DrawItem += (_, e) =>
                    {
                        // DrawItem can fire with Index -1, for example when the list is empty or
                        // nothing is selected; indexing Items with it would throw.
                        if (e.Index < 0) return;
                        using var fondo = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? SurfaceHi : Surface);
                        e.Graphics.FillRectangle(fondo, e.Bounds);
                        using var fuente = Body(9.5f);
                        TextRenderer.DrawText(e.Graphics, cb.GetItemText(cb.Items[e.Index]), fuente, e.Bounds, Ink, TextFormatFlags.VerticalCenter);
                    };
                    break;

                case ListBox lb:
                    lb.BackColor = Surface; lb.ForeColor = Ink; lb.BorderStyle = BorderStyle.None;
                    break;

                // This case must come before the CheckBox case: DarkCheck is a CheckBox, so with
                // the order swapped the generic flat styling would override its own painting.
                case DarkCheck:
                    // Ya trae su pintura propia; las ramas genéricas la borrarían.
                    break;

                case CheckBox chk:
                    chk.FlatStyle = FlatStyle.Flat;
                    chk.ForeColor = Ink;
                    chk.BackColor = Bg;
                    chk.FlatAppearance.BorderColor = Line;
                    chk.FlatAppearance.CheckedBackColor = Bg;
                    chk.FlatAppearance.MouseOverBackColor = SurfaceHi;
                    chk.Cursor = Cursors.Hand;
                    break;

                // LinkLabel derives from Label, so it has to be matched before the Label case or
                // it would only get the label treatment.
                case LinkLabel link:
                    link.LinkColor = Lime; link.ActiveLinkColor = LimeDim; link.VisitedLinkColor = Lime;
                    link.BackColor = Color.Transparent;
                    break;

                case Label lab:
                    // La (i) es texto sobre verde: no se toca.
                    if (lab.Tag as string == MarcaInfo) break;
                    // Fondo transparente siempre y los grises de fábrica a la escala del tema.
                    lab.BackColor = Color.Transparent;
                    // Only the stock gray and stock text colours are remapped; a colour set on
                    // purpose by the form is left alone.
                    if (lab.ForeColor == SystemColors.GrayText) lab.ForeColor = Ink2;
                    else if (lab.ForeColor == SystemColors.ControlText) lab.ForeColor = Ink;
                    break;

                case TabControl tc:
                    Tabs(tc);
                    break;

                default:
                    // Otros contenedores adoptan el fondo del padre (las pestañas, el del tema).
                    if (c is Panel panel)
                    {
                        // TabPage derives from Panel. Pages get the theme background, while
                        // ordinary panels go transparent so they show whatever is behind them; a
                        // panel given its own colour (a card, a rule) keeps it.
                        panel.BackColor = c is TabPage ? Bg : panel.BackColor != parent.BackColor ? panel.BackColor : Color.Transparent;
                        panel.ForeColor = Ink;
                    }
                    break;
            }

            // The walk recurses into every control, including ones already styled above, so nested
            // content inside tabs, cards and panels is themed too. Controls added after Apply runs
            // are not reached.
            Walk(c);
        }
    }

    /// <summary>
    /// Botón acción principal (una por pantalla): relleno lima, texto negro.
    /// </summary>
    internal static Button Primary(Button b)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.UseVisualStyleBackColor = false;
        b.BackColor = Lime;
        b.ForeColor = Color.Black;
        b.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(0xC8, 0xFF, 0x3C);
        b.FlatAppearance.MouseDownBackColor = LimeDim;
        b.Padding = new Padding(16, 8, 16, 8);
        b.Cursor = Cursors.Hand;
        return b;
    }

    /// <summary>
    /// Botón secundario: superficie oscura con borde de 1 px.
    /// </summary>
    internal static Button Secondary(Button b)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.UseVisualStyleBackColor = false;
        b.FlatAppearance.BorderColor = Line;
        b.FlatAppearance.BorderSize = 1;
        b.BackColor = Surface;
        b.ForeColor = Ink;
        b.FlatAppearance.MouseOverBackColor = SurfaceHi;
        b.FlatAppearance.MouseDownBackColor = Line;
        b.Padding = new Padding(12, 6, 12, 6);
        b.Cursor = Cursors.Hand;
        return b;
    }

    /// <summary>Tarjeta: bloque hundido con borde fino y título lima opcional. El cuerpo va
    /// dentro, ya armado por quien lo quiera.</summary>
    internal static Panel Card(Control inner, string heading = null)
    {
        var card = new Panel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            BackColor = Surface,
            Padding = new Padding(16),
        };
        // Width - 1 and Height - 1 keep the right and bottom edges of the border inside the client
        // area; a rectangle of the full size would cut them off.
        card.Paint += (_, e) => { using var p = new Pen(Line); e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1); };

        var body = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, BackColor = Color.Transparent };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        if (heading != null)
        {
            body.Controls.Add(new Label { Text = heading, AutoSize = true, ForeColor = Lime, Font = Title(10f), Margin = new Padding(0, 0, 0, 8) });
        }
        body.Controls.Add(inner);
        card.Controls.Add(body);
        return card;
    }

    /// <summary>Pestañas de anchos iguales: dibuja el encabezado con pintura propia y
    /// reparte el ancho disponible entre los rótulos.</summary>
    private static void Tabs(TabControl tc)
    {
        // Cada pestaña recibe su parte del ancho disponible, nunca menos de 120 px.
        void relayout()
        {
            // With no tabs there is nothing to share out, and the check also keeps the division
            // from running with a zero divisor.
            if (tc.TabCount < 1) return;
            // Integer division can leave a few pixels short, which keeps the tabs inside the
            // strip; e.g. 600 px over 4 tabs gives 150. Below 120 px per tab the floor wins and the
            // tabs overflow the strip.
            int itemWidth = Math.Max(120, tc.ClientSize.Width / tc.TabCount);
            // Setting ItemSize re-lays out the header, so it is written only when the width really
            // changes, which keeps Resize from rewriting it when nothing moved.
            if (tc.ItemSize.Width != itemWidth) tc.ItemSize = new Size(itemWidth, 34);
        }

        tc.DrawMode = TabDrawMode.OwnerDrawFixed;
        tc.SizeMode = TabSizeMode.Fixed;
        tc.ItemSize = new Size(170, 34);
        tc.BackColor = Bg;
        relayout();

        tc.Resize += (_, _) => relayout();
        tc.ControlAdded += (_, _) => relayout();

        tc.DrawItem += (s, e) =>
        {
            // The brushes, font and string format are made on every paint and disposed after it.
            var page = tc.TabPages[e.Index];
            bool selected = tc.SelectedIndex == e.Index;
            using (var bg = new SolidBrush(selected ? SurfaceHi : Bg))
                e.Graphics.FillRectangle(bg, e.Bounds);
            // The 3 px bar is drawn over the bottom of the filled tab, so the fill has to come
            // first.
            if (selected)
                // Subrayado lima de la pestaña seleccionada.
                using (var b = new SolidBrush(Lime))
                    e.Graphics.FillRectangle(b, e.Bounds.Left, e.Bounds.Bottom - 3, e.Bounds.Width, 3);

            using var txt = new SolidBrush(selected ? Ink : Ink2);
            {
                using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                using var font = new Font("Segoe UI", 10f, selected ? FontStyle.Bold : FontStyle.Regular);
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                e.Graphics.DrawString(page.Text, font, txt, e.Bounds, fmt);
            }
        };
    }

    /// <summary>ToolTip pintado a mano (OwnerDraw): fondo oscuro, borde lima y texto
    /// claro con salto de línea. Un único ToolTip para toda la app.</summary>
    private static ToolTip CrearTips()
    {
        var tips = new ToolTip
        {
            OwnerDraw = true,
            AutoPopDelay = 30000,
            InitialDelay = 250,
            ReshowDelay = 120,
            ShowAlways = true,
        };
        tips.Popup += (_, e) =>
        {
            // GetToolTip may return null for a control with no tip, so the text falls back to
            // empty and is still measured.
            var txt = tips.GetToolTip(e.AssociatedControl) ?? "";
            // The text wraps at 380 px. The +24 and +20 leave room for the 1 px border plus the 11
            // px and 9 px insets used in Draw; e.g. 200×40 of text becomes a 224×60 tip.
            using var font = Body(9.5f);
            var sz = TextRenderer.MeasureText(txt, font, new Size(380, 0), TextFormatFlags.WordBreak);
            e.ToolTipSize = new Size(sz.Width + 24, sz.Height + 20);
        };
        tips.Draw += (_, e) =>
        {
            using (var bg = new SolidBrush(SurfaceHi)) e.Graphics.FillRectangle(bg, e.Bounds);
            using var pen = new Pen(Lime);
            e.Graphics.DrawRectangle(pen, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
            // These insets must match the margins added in Popup, or the wrapped text would not
            // fit the tip that was measured.
            var r = Rectangle.Inflate(e.Bounds, -11, -9);
            var flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            using var font = Body(9.5f);
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, font, r, Ink, flags);
        };
        return tips;
    }

    /// <summary>
    /// This one shared instance is built when Theme is first used; every Info badge registers its
    /// text here.
    /// </summary>
    internal static readonly ToolTip Tips = CrearTips();

    /// <summary>(i) redonda lima de 17 px que muestra el texto dado como tip.</summary>
    internal static Label Info(string texto)
    {
        var i = new Label
        {
            Text = "i",
            AutoSize = false,
            Size = new Size(17, 17),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            ForeColor = Bg,
            BackColor = Lime,
            Cursor = Cursors.Help,
            Margin = new Padding(8, 10, 0, 0),
            // Marcador para que el recorrido del tema no la repinte.
            Tag = MarcaInfo,
        };
        // Recorte circular.
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            // The ellipse is built from the final 17×17 size, so Size has to be set before this;
            // AutoSize is off for the same reason.
            path.AddEllipse(0, 0, i.Width, i.Height);
            i.Region = new Region(path);
        }
        Tips.SetToolTip(i, texto);
        return i;
    }

    /// <summary>Selector de idioma: menú con "English" / "Castellano" (el activo marcado).
    /// Al elegir se avisa con la etiqueta del idioma.</summary>
    internal static ContextMenuStrip LanguageMenu(Action<string> alElegir)
    {
        var menu = new ContextMenuStrip
        {
            Renderer = new DarkMenuRenderer(),
            BackColor = Surface,
            ForeColor = Ink,
            ShowImageMargin = false,
            ShowCheckMargin = true,
            Font = Body(10f),
        };
        var en = new ToolStripMenuItem("English") { Tag = "en", Checked = !L.Es };
        var es = new ToolStripMenuItem("Castellano") { Tag = "es", Checked = L.Es };
        // The sender is the menu item that was clicked; its Tag ("en" or "es") is what gets passed
        // to the callback.
        void elegir(object sender, EventArgs e) => alElegir((string)((ToolStripItem)sender).Tag);
        en.Click += elegir; es.Click += elegir;
        menu.Items.AddRange(new ToolStripItem[] { en, es });
        // Al abrir se marca el idioma activo: puede haber cambiado fuera del menú.
        menu.Opening += (_, _) => { en.Checked = !L.Es; es.Checked = L.Es; };
        return menu;
    }

    /// <summary>Botón con aspecto de desplegable: estilo secundario, texto a la izquierda
    /// y un triángulo a la derecha.</summary>
    internal static Button DropdownLook(Button b)
    {
        Secondary(b);
        b.TextAlign = ContentAlignment.MiddleLeft;
        b.Padding = new Padding(12, 6, 26, 6);
        b.Paint += (_, e) =>
        {
            // The arrow sits 15 px from the right edge, inside the 26 px right padding set above,
            // so the text never runs under it.
            int cx = b.Width - 15, cy = b.Height / 2 - 1;
            using var ch = new SolidBrush(Ink2);
            e.Graphics.FillPolygon(ch, new[] { new Point(cx - 4, cy - 2), new Point(cx + 4, cy - 2), new Point(cx, cy + 3) });
        };
        return b;
    }

    /// <summary>Regla de 1 px en Line.</summary>
    internal static Control Rule() => new Panel { Height = 1, Dock = DockStyle.Top, BackColor = Line, Margin = new Padding(0, 10, 0, 10) };

    // Menú oscuro con texto propio.
    internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        private sealed class DarkColors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground => Surface;
            public override Color MenuItemSelected => Lime;
            public override Color MenuItemSelectedGradientBegin => Lime;
            public override Color MenuItemSelectedGradientEnd => Lime;
            public override Color MenuItemBorder => Lime;
            public override Color MenuBorder => Line;
            public override Color ImageMarginGradientBegin => Surface;
            public override Color ImageMarginGradientMiddle => Surface;
            public override Color ImageMarginGradientEnd => Surface;
            // La marca del idioma activo va en lima.
            public override Color CheckBackground => Lime;
            public override Color CheckSelectedBackground => Lime;
        }
        internal DarkMenuRenderer() : base(new DarkColors()) { }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // El seleccionado es lima: tinta negra encima.
            e.TextColor = e.Item.Selected ? Bg : Ink;
            base.OnRenderItemText(e);
        }
    }

    /// <summary>Casilla pintada a mano: caja lima con tic cuando está marcada, caja
    /// oscura con borde fino cuando no.</summary>
    internal sealed class DarkCheck : CheckBox
    {
        private const int Lado = 15;

        internal DarkCheck()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            ForeColor = Ink;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // UserPaint with a transparent back colour does not clear the control, so the parent's
            // colour is painted first; a control with no parent uses Bg.
            g.Clear(Parent?.BackColor ?? Bg);
            var y = (Height - Lado) / 2;
            var caja = new Rectangle(1, y, Lado, Lado);
            using (var relleno = new SolidBrush(Checked ? Lime : Surface))
                g.FillRectangle(relleno, caja);
            using (var borde = new Pen(Checked ? Lime : Line))
                g.DrawRectangle(borde, caja);
            if (Checked)
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var tic = new Pen(Bg, 2f);
                // The tick points are offsets inside the 15 px box; Right - 3 keeps the long
                // stroke inside the border.
                g.DrawLines(tic, new[] { new Point(caja.Left + 3, caja.Top + 8), new Point(caja.Left + 6, caja.Top + 11), new Point(caja.Right - 3, caja.Top + 4) });
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
            }
            // The text starts at x = 24, past the box at x = 1 plus the gap; the width is clamped
            // at 0 so a very narrow control does not get a negative width.
            var txt = new Rectangle(24, 0, Math.Max(0, Width - Lado - 9), Height);
            TextRenderer.DrawText(g, Text, Font, txt, Enabled ? ForeColor : Ink2,
                TextFormatFlags.VerticalCenter);
        }

        public override Size GetPreferredSize(Size propuesto)
        {
            var t = TextRenderer.MeasureText(Text, Font);
            // This mirrors OnPaint: 24 px for the box and gap, the text width, and 6 px spare. The
            // height is at least 23 px so the 15 px box always fits.
            return new Size(24 + t.Width + 6, Math.Max(23, t.Height + 8));
        }

        /// <summary>
        /// With UserPaint on, these state changes would not redraw the control by themselves, so
        /// each one calls Invalidate.
        /// </summary>
        protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    }
}
