/*
 * A modal picker that lists the MetaTrader 5 terminals found on this PC, lets the user add another
 * by browsing for terminal64.exe, and exposes the choice through SelectedExe once the dialog
 * closes with OK. The constructor fills the list, preselects an entry and wires the events.
 * Accept, reached by the OK button or a double-click, is the only place SelectedExe is set. Cancel
 * or closing the window leaves it null.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelraRix;

/// <summary>
/// Lets the user pick which MT5 this PC's runner reads prices from.
///
/// Returns the chosen terminal64.exe path, or null if cancelled.
/// </summary>
internal sealed class SfPilotTerminalForm : Form
{
    internal string? SelectedExe { get; private set; }

    /// <summary>
    /// This list is the single source of the choice. Both Accept and Browse read and write its
    /// items as Terminal objects.
    /// </summary>
    private readonly ListBox list = new() { Dock = DockStyle.Fill, IntegralHeight = false };

    internal SfPilotTerminalForm(string? current)
    {
        Text = L.T("MT5 que SFPilot usa para leer precios", "MT5 that SFPilot reads prices from");
        Font = Theme.Body(10);
        ClientSize = new Size(720, 380);
        MinimumSize = new Size(520, 300);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;

        var note = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 64,
            Padding = new Padding(0, 0, 0, 8),
            ForeColor = SystemColors.GrayText,
            Text = L.T("SFPilot lee los precios de este MetaTrader 5 para ejecutar tus scripts. No hace falta que sea el MT5 con el que operas; puede quedarse abierto.",
                       "SFPilot reads prices from this MetaTrader 5 to run your scripts. It does not have to be the MT5 you trade with; it can stay open."),
        };

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 10, 0, 0),
        };
        var ok = new Button { Text = L.T("Usar este MT5", "Use this MT5"), AutoSize = true, Enabled = false };
        var cancel = new Button { Text = L.T("Cancelar", "Cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
        var browse = new Button { Text = L.T("Buscar otro MT5...", "Find another MT5..."), AutoSize = true };
        // The panel flows right to left, so OK sits rightmost and Browse leftmost.
        bottom.Controls.AddRange(new Control[] { ok, cancel, browse });

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
        // The Fill list is added before the note and button row, so WinForms docks it last and it
        // takes only the space those two leave.
        content.Controls.Add(list);
        content.Controls.Add(note);
        content.Controls.Add(bottom);
        Controls.Add(content);

        // If discovery fails with a file, permission or data error, the list simply starts empty
        // and the dialog still opens.
        foreach (var t in SafeFind()) list.Items.Add(t);
        if (current is not null)
        {
            // The path is matched without regard to case. If nothing matches, the first entry is
            // selected on the next line instead.
            var pick = list.Items.Cast<Terminal>().FirstOrDefault(t => t.ExePath.Equals(current, StringComparison.OrdinalIgnoreCase));
            if (pick is not null) list.SelectedItem = pick;
        }
        if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
        // With an empty list, OK stays disabled until Browse adds a terminal, which fires
        // SelectedIndexChanged.
        ok.Enabled = list.SelectedItem is not null;

        list.SelectedIndexChanged += (_, _) => ok.Enabled = list.SelectedItem is not null;
        list.DoubleClick += (_, _) => { if (list.SelectedItem is not null) Accept(); };
        ok.Click += (_, _) => Accept();
        browse.Click += (_, _) => Browse();

        AcceptButton = ok;
        CancelButton = cancel;
        Theme.Apply(this);
        Theme.Primary(ok);
    }

    private static List<Terminal> SafeFind()
    {
        try { return TerminalDiscovery.Find(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        { return new List<Terminal>(); }
    }

    private void Accept()
    {
        if (list.SelectedItem is not Terminal t) return;
        // The stored path is made absolute, so callers never receive a relative path.
        SelectedExe = Path.GetFullPath(t.ExePath);
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Browse()
    {
        using var dlg = new OpenFileDialog
        {
            Title = L.T("Selecciona tu MetaTrader 5", "Select your MetaTrader 5"),
            Filter = "MetaTrader 5 (terminal64.exe)|terminal64.exe",
            CheckFileExists = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var t = TerminalDiscovery.FromSelectedExe(dlg.FileName);
            // An entry with the same path, compared without regard to case, is reused rather than
            // duplicated, so browsing to a listed terminal just selects it.
            var existing = list.Items.Cast<Terminal>()
                .FirstOrDefault(x => x.ExePath.Equals(t.ExePath, StringComparison.OrdinalIgnoreCase));
            if (existing is null) { list.Items.Add(t); existing = t; }
            list.SelectedItem = existing;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The list and the selection stay as they were. Only the exception message is shown.
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
