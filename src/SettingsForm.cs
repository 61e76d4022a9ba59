/*
 * Dialog that edits the shared AppSettings object. Its controls are built in code at fixed
 * coordinates, filled from the settings, then written back, saved and applied when Save is
 * clicked. The two test buttons check a connection using only the values currently typed, through
 * throwaway API clients, and show the outcome in a status label.
 */
using System.Drawing;
using System.Windows.Forms;
using Egw3cxApp.Config;

namespace Egw3cxApp;

public class SettingsForm : Form
{
    private readonly AppSettings _settings;

    /// <summary>
    /// Assigned in InitializeComponent, which runs before LoadSettings reads them.
    /// </summary>
    private TextBox txtEgwUrl, txtEgwUser, txtEgwPassword;
    private TextBox txtThreeCxUrl, txtThreeCxUser, txtThreeCxPassword, txtThreeCxExtension;
    private NumericUpDown numSyncInterval;
    private CheckBox chkSyncEnabled, chkStartWithWindows, chkAutoOpenCrm, chkShowNotification;
    private Button btnSave, btnCancel, btnTestEgw, btnTestThreeCx;
    private Label lblStatus;

    public SettingsForm(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        LoadSettings();
    }

    /// <summary>
    /// A running y offset places each row; helpers that take ref y move it down themselves.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "EGW-3CX Bridge - Impostazioni";
        ClientSize = new Size(500, 680);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Padding = new Padding(20);

        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        Controls.Add(panel);

        int y = 10;
        int tw = 450; // text width

        // ── EGroupware ──
        panel.Controls.Add(CreateGroupHeader("EGroupware", ref y));
        panel.Controls.Add(CreateLabel("URL EGroupware:", 10, y)); y += 22;
        (txtEgwUrl = CreateTextBox(10, y, tw)).PlaceholderText = "https://egw.example.com/egroupware";
        panel.Controls.Add(txtEgwUrl); y += 32;

        panel.Controls.Add(CreateLabel("Utente:", 10, y));
        panel.Controls.Add(CreateLabel("Password:", 240, y)); y += 22;
        txtEgwUser = CreateTextBox(10, y, 220);
        panel.Controls.Add(txtEgwUser);
        txtEgwPassword = CreateTextBox(240, y, 220);
        txtEgwPassword.UseSystemPasswordChar = true;
        panel.Controls.Add(txtEgwPassword); y += 32;

        btnTestEgw = new Button { Text = "Testa Connessione EGW", Location = new Point(10, y), Size = new Size(200, 30) };
        btnTestEgw.Click += async (s, e) => await TestConnectionAsync("egw");
        panel.Controls.Add(btnTestEgw); y += 45;

        // ── 3CX ──
        panel.Controls.Add(CreateGroupHeader("3CX", ref y));
        panel.Controls.Add(CreateLabel("URL 3CX:", 10, y)); y += 22;
        (txtThreeCxUrl = CreateTextBox(10, y, tw)).PlaceholderText = "https://your3cx.example.com:5001";
        panel.Controls.Add(txtThreeCxUrl); y += 32;

        panel.Controls.Add(CreateLabel("Utente:", 10, y));
        panel.Controls.Add(CreateLabel("Password:", 160, y));
        panel.Controls.Add(CreateLabel("Interno:", 370, y)); y += 22;
        txtThreeCxUser = CreateTextBox(10, y, 140);
        panel.Controls.Add(txtThreeCxUser);
        txtThreeCxPassword = CreateTextBox(160, y, 200);
        txtThreeCxPassword.UseSystemPasswordChar = true;
        panel.Controls.Add(txtThreeCxPassword);
        (txtThreeCxExtension = CreateTextBox(370, y, 90)).PlaceholderText = "es. 100";
        panel.Controls.Add(txtThreeCxExtension); y += 32;

        btnTestThreeCx = new Button { Text = "Testa Connessione 3CX", Location = new Point(10, y), Size = new Size(200, 30) };
        btnTestThreeCx.Click += async (s, e) => await TestConnectionAsync("3cx");
        panel.Controls.Add(btnTestThreeCx); y += 45;

        // ── Opzioni ──
        panel.Controls.Add(CreateGroupHeader("Opzioni", ref y));
        chkAutoOpenCrm = CreateCheckBox("Apri automaticamente vista CRM su chiamata in entrata", 10, ref y);
        panel.Controls.Add(chkAutoOpenCrm);
        chkShowNotification = CreateCheckBox("Mostra notifica su chiamata in entrata", 10, ref y);
        panel.Controls.Add(chkShowNotification);
        chkStartWithWindows = CreateCheckBox("Avvia con Windows", 10, ref y);
        panel.Controls.Add(chkStartWithWindows);
        chkSyncEnabled = CreateCheckBox("Sincronizza rubrica automaticamente", 10, ref y);
        panel.Controls.Add(chkSyncEnabled);

        panel.Controls.Add(CreateLabel("Intervallo sync (minuti):", 30, y));
        numSyncInterval = new NumericUpDown { Location = new Point(220, y - 2), Size = new Size(70, 25), Minimum = 5, Maximum = 1440, Value = 15 };
        panel.Controls.Add(numSyncInterval); y += 40;

        // ── Status ──
        lblStatus = new Label { Location = new Point(10, y), Size = new Size(tw, 25), ForeColor = Color.Gray, Text = "" };
        panel.Controls.Add(lblStatus); y += 35;

        // ── Buttons ──
        btnSave = new Button { Text = "Salva", Location = new Point(270, y), Size = new Size(90, 35), DialogResult = DialogResult.OK, BackColor = Color.FromArgb(0, 120, 212), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        btnSave.Click += BtnSave_Click;
        panel.Controls.Add(btnSave);

        btnCancel = new Button { Text = "Annulla", Location = new Point(370, y), Size = new Size(90, 35), DialogResult = DialogResult.Cancel };
        panel.Controls.Add(btnCancel);

        AcceptButton = btnSave;
        CancelButton = btnCancel;
    }

    private void LoadSettings()
    {
        txtEgwUrl.Text = _settings.EgwUrl;
        txtEgwUser.Text = _settings.EgwUser;
        txtEgwPassword.Text = _settings.EgwPassword;
        txtThreeCxUrl.Text = _settings.ThreeCxUrl;
        txtThreeCxUser.Text = _settings.ThreeCxUser;
        txtThreeCxPassword.Text = _settings.ThreeCxPassword;
        txtThreeCxExtension.Text = _settings.ThreeCxExtension;
        // Setting Value outside Minimum..Maximum throws, so the stored value is clamped first: 2
        // becomes 5, and 3000 becomes 1440.
        numSyncInterval.Value = Math.Max(5, Math.Min(1440, _settings.SyncIntervalMinutes));
        chkSyncEnabled.Checked = _settings.SyncEnabled;
        chkStartWithWindows.Checked = _settings.StartWithWindows;
        chkAutoOpenCrm.Checked = _settings.AutoOpenCrm;
        chkShowNotification.Checked = _settings.ShowNotification;
    }

    /// <summary>
    /// btnSave carries DialogResult.OK, so when the form is shown as a modal dialog the click also
    /// closes it.
    /// </summary>
    private void BtnSave_Click(object? sender, EventArgs e)
    {
        _settings.EgwUrl = txtEgwUrl.Text.Trim();
        _settings.EgwUser = txtEgwUser.Text.Trim();
        _settings.EgwPassword = txtEgwPassword.Text;
        _settings.ThreeCxUrl = txtThreeCxUrl.Text.TrimEnd('/');
        _settings.ThreeCxUser = txtThreeCxUser.Text.Trim();
        _settings.ThreeCxPassword = txtThreeCxPassword.Text;
        _settings.ThreeCxExtension = txtThreeCxExtension.Text.Trim();
        _settings.SyncIntervalMinutes = (int)numSyncInterval.Value;
        _settings.SyncEnabled = chkSyncEnabled.Checked;
        _settings.StartWithWindows = chkStartWithWindows.Checked;
        _settings.AutoOpenCrm = chkAutoOpenCrm.Checked;
        _settings.ShowNotification = chkShowNotification.Checked;
        _settings.Save();
        _settings.ApplyStartWithWindows();
        SetStatus("Impostazioni salvate!", Color.Green);
    }

    /// <summary>
    /// Builds a temporary AppSettings with only the fields for the chosen system, so unsaved edits
    /// can be tested without touching _settings. The client is disposed when its block ends.
    /// </summary>
    private async Task TestConnectionAsync(string system)
    {
        SetStatus($"Test connessione {system.ToUpper()}...", Color.Blue);
        try
        {
            // Any value other than "egw" tests 3CX.
            if (system == "egw")
            {
                var temp = new AppSettings
                {
                    EgwUrl = txtEgwUrl.Text.Trim(),
                    EgwUser = txtEgwUser.Text.Trim(),
                    EgwPassword = txtEgwPassword.Text
                };
                using var client = new Services.EgwApiClient(temp);
                var (ok, msg) = await client.HealthCheckAsync();
                SetStatus(msg, ok ? Color.Green : Color.Red);
            }
            else
            {
                var temp = new AppSettings
                {
                    ThreeCxUrl = txtThreeCxUrl.Text.TrimEnd('/'),
                    ThreeCxUser = txtThreeCxUser.Text.Trim(),
                    ThreeCxPassword = txtThreeCxPassword.Text
                };
                using var client = new Services.ThreeCxApiClient(temp);
                var (ok, msg) = await client.HealthCheckAsync();
                SetStatus(msg, ok ? Color.Green : Color.Red);
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Errore: {ex.Message}", Color.Red);
        }
    }

    private void SetStatus(string text, Color color)
    {
        // Moves the update onto the UI thread when called from another thread.
        if (InvokeRequired) { Invoke(() => SetStatus(text, color)); return; }
        lblStatus.Text = text;
        lblStatus.ForeColor = color;
    }

    private Label CreateGroupHeader(string text, ref int y)
    {
        var l = new Label { Text = text, Location = new Point(10, y), Size = new Size(460, 24), Font = new Font(Font.FontFamily, 10, FontStyle.Bold), ForeColor = Color.FromArgb(0, 80, 160) };
        // The next control goes 28 pixels lower, below the 24-pixel header.
        y += 28;
        return l;
    }

    private Label CreateLabel(string text, int x, int y) =>
        new() { Text = text, Location = new Point(x, y), AutoSize = true };

    private TextBox CreateTextBox(int x, int y, int width) =>
        new() { Location = new Point(x, y), Size = new Size(width, 25) };

    private CheckBox CreateCheckBox(string text, int x, ref int y)
    {
        var c = new CheckBox { Text = text, Location = new Point(x, y), AutoSize = true };
        // Checkbox rows are also 28 pixels apart.
        y += 28;
        return c;
    }
}
