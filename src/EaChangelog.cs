/*
 * Supplies the Expert Advisor release notes and shows them in a modal WinForms dialog. Efectivas
 * chooses between the changelog held in EaService.PublishedChangelog and the bundled Entries
 * array. Show renders, top to bottom, an intro line, the HowToUpdate instructions, a separator,
 * and then each entry Efectivas returns, followed by its own separator. The Spanish or English
 * text of each part is chosen on every call, by the L.Es check or through L.T.
 */
using System.Reflection;

namespace PelraRix;

/// <summary>Changelog bundled with this build of the installer, plus how to update. When the backend has published a changelog the screen shows that one instead.</summary>
internal static class EaChangelog
{
    internal static Entry[] Efectivas()
    {
        var publicado = EaService.PublishedChangelog;
        // A null or empty published array falls back to the bundled Entries, so the dialog is
        // never left without notes. For example, a backend that published zero entries still shows
        // versions 4.00, 3.80 and 3.79.
        if (publicado == null || publicado.Length == 0) return Entries;
        // Each published element's Version, TitleEs, TitleEn, Es and En are passed positionally
        // into Entry, and the published order is kept. Show lists entries in that same order.
        return publicado.Select(e => new Entry(e.Version, e.TitleEs, e.TitleEn, e.Es, e.En)).ToArray();
    }
    /// <summary>
    /// Version is shown after an "EA v" prefix. Es and En hold one bullet line per string, and Show
    /// picks one of the two arrays per entry.
    /// </summary>
    internal sealed record Entry(string Version, string TitleEs, string TitleEn, string[] Es, string[] En);

    /// <summary>
    /// The bundled notes, used only when nothing is published. The order of this array is the order
    /// they appear in the dialog.
    /// </summary>
    internal static readonly Entry[] Entries = new[]
    {
        new Entry("4.00",
            Es: ["Guarda anti-hedge mas rapida: el EA comprueba el estado local del terminal cada 50 ms y continua en cuanto confirma el cierre, sin enviar cierres adicionales durante el sondeo.",
                 "Misma proteccion: no cambian el tope total de espera, los tres intentos de cierre ni la regla que evita abrir si la posicion contraria sigue viva.",
                 "Sincronizacion de simbolos mas rapida: el lote por riesgo comprueba los metadatos del tick cada 50 ms dentro del mismo presupuesto seguro de 900 ms.",
                 "Panel mas intuitivo: conexion, preparacion, problemas y actividad tienen ahora una jerarquia visual clara y compacta."],
            En: ["Faster hedge guard: the EA checks local terminal state every 50 ms and continues as soon as the close is confirmed, without sending extra close orders while polling.",
                 "Same protection: the total wait ceiling, three close attempts and the rule that blocks a new entry while the opposite position is still open are unchanged.",
                 "Faster symbol synchronization: risk sizing checks tick metadata every 50 ms within the same 900 ms safety budget.",
                 "Clearer panel: connection, readiness, problems and account activity now have a compact visual hierarchy."],
            TitleEs: "Menos espera y un panel mas claro", TitleEn: "Less waiting and a clearer panel"),

        new Entry("3.80",
            Es: ["Lote por riesgo en ordenes pendientes: buy_limit, sell_limit, buy_stop y sell_stop usaban la distancia del mercado al SL en vez de la de tu precio de entrada al SL. Con el limite lejos del precio salia un lote corto y el riesgo real quedaba por debajo del porcentaje configurado. Incluye replace.",
                 "Coberturas en pendientes: con la cobertura desactivada, una orden pendiente cerraba posiciones del mismo lado en vez del contrario. Se perdia un trade bueno y quedaba abierta la cobertura que se queria evitar.",
                 "Cancelacion de pendientes al cerrar: un cierre con comentario cancelaba todas las pendientes del simbolo, incluidas las de otra alerta. Ahora respeta el comentario."],
            En: ["Risk-based sizing on pending orders: buy_limit, sell_limit, buy_stop and sell_stop used the market-to-SL distance instead of your entry price to SL. With the limit away from price the lot came out short and your real risk landed below the configured percentage. Replace included.",
                 "Hedges on pending orders: with hedging disabled, a pending order closed positions on the same side instead of the opposite one. A good trade was lost and the hedge you meant to avoid stayed open.",
                 "Cancelling pendings on close: a close with a comment cancelled every pending order on the symbol, including the ones from another alert. It now respects the comment."],
            TitleEs: "El lote por riesgo, medido desde donde toca", TitleEn: "Risk sizing measured from the right price"),

        new Entry("3.79",
            Es: ["Configuracion antes de operar: si una senal llega antes de que el EA haya descargado tu configuracion de ejecucion (un cambio de grafico, un reinicio del terminal), ahora la pide primero. Si no la consigue, rechaza esa senal con un motivo claro en vez de abrir con el lote de los inputs.",
                "Cerrar nunca se bloquea: close, cancel y close-all no pasan por esa comprobacion, asi que siempre puedes salir del mercado.",
                "Gracia de arranque: la peticion forzada solo ocurre en los primeros 60 segundos de vida del EA. Despues, si el backend no responde, el EA vuelve al comportamiento anterior y una caida no te deja sin operar.",
                "Reloj monotono: los 15 contadores internos dejan de usar la hora del servidor del broker, que se congela cuando el grafico no recibe ticks y salta de ano cuando el terminal sincroniza la cuenta."],
            En: ["Settings before trading: if a signal arrives before the EA has downloaded your execution settings (a chart change, a terminal restart), it now fetches them first. If it cannot, it rejects that signal with a clear reason instead of opening with the lot from the inputs.",
                "Closing is never blocked: close, cancel and close-all skip that check, so you can always leave the market.",
                "Boot grace: the forced fetch only happens in the first 60 seconds of the life of the EA. After that, if the backend is unreachable, the EA returns to the previous behaviour and an outage never stops you trading.",
                "Monotonic clock: the 15 internal timers stop using the server time of the broker, which freezes when the chart receives no ticks and jumps years when the terminal syncs the account."],
            TitleEs: "Se acabo abrir con el lote equivocado, y un reloj que no miente",
            TitleEn: "No more opening with the wrong lot, and a clock that cannot lie")
    };

    /// <summary>How each way of running the EA gets the update, in Spanish and English.</summary>
    internal static readonly (string Who, string Es, string En)[] HowToUpdate =
    {
        ("SFCloud",
         "No tienes que hacer nada: tu terminal se actualiza solo.",
         "Nothing to do: your terminal updates itself."),
        ("SFShuttle",
         "Abre la aplicacion y pulsa Actualizar asesor. Cierra antes MetaTrader 5: un terminal abierto no se puede actualizar.",
         "Open the application and press Update EA. Close MetaTrader 5 first: a running terminal cannot be updated."),
        ("Descarga manual",
         "Descarga el asesor desde Configuracion en tu dashboard y arrastralo al grafico.",
         "Download the EA from Setup in your dashboard and drag it onto the chart."),
    };

    /// <summary>Shows how to update and every EA version of the changelog.</summary>
    internal static void Show(IWin32Window? owner)
    {
        using Form window = new();
        window.Text = L.T("Novedades del asesor experto", "Expert Advisor release notes");
        window.ClientSize = new Size(700, 600);
        window.MinimumSize = new Size(520, 400);
        // With no owner there is no parent to centre on, so the dialog centres on the screen
        // instead.
        window.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        window.ShowInTaskbar = false;
        window.MinimizeBox = false;
        window.MaximizeBox = false;
        window.Font = new Font("Segoe UI", 10f);
        // The icon is loaded from the embedded resource named "logo.ico". When that resource is
        // absent the stream is null, and the window keeps its default icon.
        using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.ico"))
        {
            if (icon != null) window.Icon = new Icon(icon);
        }

        // AutoScroll lets a long changelog scroll inside the fixed 700 by 600 client area instead
        // of stretching the window.
        TableLayoutPanel cuerpo = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            AutoScroll = true,
            Padding = new Padding(24, 18, 24, 18),
            BackColor = Theme.Bg
        };
        // With a single column at 100 percent, each Controls.Add below lands on a new row, so the
        // add order is the display order.
        cuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // A MaximumSize of 610 wide and 0 high lets an AutoSize label wrap at 610 px while growing
        // in height as needed. The 700 px client width minus 24 + 24 of padding leaves 652 px, so
        // 610 fits inside the column.
        cuerpo.Controls.Add(new Label
        {
            Text = L.T("Cambios del asesor experto. Los cambios de la aplicacion no salen aqui.", "Expert Advisor changes. Application changes are not listed here."),
            ForeColor = Theme.Ink2,
            AutoSize = true,
            MaximumSize = new Size(610, 0),
            Margin = new Padding(0, 0, 0, 16)
        });

        cuerpo.Controls.Add(new Label
        {
            Text = L.T("COMO ACTUALIZAR", "HOW TO UPDATE"),
            Font = Theme.Title(11f),
            ForeColor = Theme.Lime,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 8)
        });
        // Each tuple adds two rows: the Who name in bold, and below it the instructions in the
        // current language. Who is shown unchanged in both languages.
        foreach (var (who, es, en) in HowToUpdate)
        {
            cuerpo.Controls.Add(new Label
            {
                Text = who,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Theme.Ink,
                AutoSize = true,
                Margin = new Padding(8, 2, 0, 1)
            });
            // The 20 px left margin plus the 590 px wrap width comes to 610 px, the same right
            // edge as the other wrapped labels.
            cuerpo.Controls.Add(new Label
            {
                Text = L.Es ? es : en,
                ForeColor = Theme.Ink2,
                AutoSize = true,
                MaximumSize = new Size(590, 0),
                Margin = new Padding(20, 0, 0, 8)
            });
        }

        // A 1 px high panel filled with Theme.Line serves as a horizontal separator between the
        // update instructions and the changelog.
        cuerpo.Controls.Add(new Panel { Height = 1, Width = 610, BackColor = Theme.Line, Margin = new Padding(0, 10, 0, 18) });

        // Efectivas is called each time the dialog opens, so the dialog shows whatever changelog
        // is published at that moment.
        foreach (var entry in Efectivas())
        {
            // The heading joins the version and the title with three spaces. For example, an entry
            // with Version "4.00" in English reads "EA v4.00   Less waiting and a clearer panel".
            cuerpo.Controls.Add(new Label
            {
                Text = $"EA v{entry.Version}   " + (L.Es ? entry.TitleEs : entry.TitleEn),
                Font = Theme.Title(12f),
                ForeColor = Theme.Lime,
                AutoSize = true,
                MaximumSize = new Size(610, 0),
                Margin = new Padding(0, 4, 0, 10)
            });
            // When L.Es is true the Spanish bullet lines are used, and otherwise the English ones.
            // Each line becomes its own label.
            foreach (var linea in L.Es ? entry.Es : entry.En)
            {
                // The 8 px indent plus the 600 px wrap width gives 608 px, which keeps bullet text
                // just inside the 610 px used by the headings.
                cuerpo.Controls.Add(new Label
                {
                    Text = "-   " + linea,
                    ForeColor = Theme.Ink2,
                    AutoSize = true,
                    MaximumSize = new Size(600, 0),
                    Margin = new Padding(8, 0, 0, 8)
                });
            }
            // A separator is added after every entry, so the last entry is also followed by one.
            cuerpo.Controls.Add(new Panel { Height = 1, Width = 610, BackColor = Theme.Line, Margin = new Padding(0, 8, 0, 18) });
        }

        window.Controls.Add(cuerpo);

        // The button's only handler closes the window, which ends the ShowDialog call below.
        Button boton = new() { Text = L.T("Cerrar", "Close"), AutoSize = true };
        boton.Click += (_, _) => window.Close();
        // Docked to the bottom with a right-to-left flow, the footer places the Close button at
        // its right edge.
        FlowLayoutPanel pie = new()
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(24, 10, 24, 14),
            BackColor = Theme.Surface
        };
        pie.Controls.Add(boton);
        window.Controls.Add(pie);

        Theme.Apply(window);
        Theme.Primary(boton);
        // ShowDialog blocks until the window closes. The using declaration then disposes the form
        // when Show returns, so each call builds a fresh window.
        window.ShowDialog(owner);
    }
}
