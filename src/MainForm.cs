/*
 * Runs a hidden tray application that links a 3CX phone system with an EGW contact store. On load
 * it starts the services if the settings are configured, and otherwise it opens the settings
 * dialog. StartServices creates two API clients, a call monitor and a sync service and wires their
 * events to handlers here. StopServices disposes them and clears the fields, so code that uses
 * them tests for null. For each incoming call both systems are searched, and a contact found on
 * one side only is copied to the other before a balloon shows. Status updates are moved to the UI
 * thread with Invoke when they arrive on another thread.
 */
using System.Diagnostics;
using Egw3cxApp.Config;
using Egw3cxApp.Models;
using Egw3cxApp.Services;
using Serilog;

namespace Egw3cxApp;

/// <summary>
/// The form is never shown; it exists to own the tray icon and a window handle.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// The same instance goes to every service and to SettingsForm, and RestartServices reads
    /// IsConfigured from it again after each dialog.
    /// </summary>
    private readonly AppSettings _settings;
    private NotifyIcon _trayIcon = null!;
    private ContextMenuStrip _trayMenu = null!;

    /// <summary>
    /// These four fields are null until StartServices and again after StopServices, which is why
    /// OnIncomingCall and SyncNowAsync test them before use.
    /// </summary>
    private EgwApiClient? _egwClient;
    private ThreeCxCallMonitor? _callMonitor;
    private ThreeCxApiClient? _threecxClient;
    private ContactSyncService? _syncService;

    /// <summary>
    /// Disabled menu items that serve only as text displays, written by UpdateStatus and
    /// UpdateSyncStatus.
    /// </summary>
    private ToolStripMenuItem _statusItem = null!;
    private ToolStripMenuItem _syncStatusItem = null!;

    public MainForm(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
    }

    /// <summary>
    /// Double-clicking the icon opens the same settings dialog as the menu item. If the icon file
    /// is missing or fails to load, the system application icon is used instead.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "EGW-3CX Bridge";
        ShowInTaskbar = false;
        WindowState = FormWindowState.Minimized;
        Visible = false;

        // Tray menu
        _trayMenu = new ContextMenuStrip();
        _statusItem = new ToolStripMenuItem("Stato: non connesso") { Enabled = false, ForeColor = Color.Gray };
        _syncStatusItem = new ToolStripMenuItem("Sync: in attesa") { Enabled = false, ForeColor = Color.Gray };
        _trayMenu.Items.Add(_statusItem);
        _trayMenu.Items.Add(_syncStatusItem);
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(new ToolStripMenuItem("Sincronizza ora", null, async (s, e) => await SyncNowAsync()));
        _trayMenu.Items.Add(new ToolStripMenuItem("Resetta stato sync", null, (s, e) => _syncService?.ResetState()));
        _trayMenu.Items.Add(new ToolStripMenuItem("Impostazioni...", null, OpenSettings));
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(new ToolStripMenuItem("Esci", null, (s, e) => ExitApp()));

        // Tray icon
        Icon trayIcon;
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Resources", "icon.ico");
            trayIcon = File.Exists(iconPath) ? new Icon(iconPath) : SystemIcons.Application;
        }
        catch
        {
            trayIcon = SystemIcons.Application;
        }

        _trayIcon = new NotifyIcon
        {
            Icon = trayIcon,
            Text = "EGW-3CX Bridge",
            ContextMenuStrip = _trayMenu,
            Visible = true
        };
        _trayIcon.DoubleClick += OpenSettings;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // OnLoad is reached from SetVisibleCore rather than from a shown window, so Hide keeps the
        // form invisible.
        Hide();

        if (_settings.IsConfigured)
        {
            StartServices();
        }
        else
        {
            // Prima configurazione - mostra impostazioni
            _trayIcon.ShowBalloonTip(3000, "EGW-3CX Bridge",
                "Configurazione necessaria. Clicca sull'icona per impostare le credenziali.",
                ToolTipIcon.Warning);
            // The dialog is modal, so OnLoad waits here; on OK, RestartServices starts the
            // services if the new settings count as configured.
            OpenSettings(this, EventArgs.Empty);
        }
    }

    private void StartServices()
    {
        Log.Information("Avvio servizi...");

        try
        {
            // Set first: a quick login can report the connection before StartServices returns.
            UpdateStatus("Connessione in corso...", Color.Orange);
            _egwClient = new EgwApiClient(_settings);
            _threecxClient = new ThreeCxApiClient(_settings);

            // Call monitor
            _callMonitor = new ThreeCxCallMonitor(_settings);
            // Handlers are attached before StartAsync so that no early connection or call event is
            // raised without a listener.
            _callMonitor.IncomingCall += OnIncomingCall;
            _callMonitor.ConnectionChanged += OnConnectionChanged;
            // The task is discarded, so connecting runs in the background and its outcome reaches
            // the status only through ConnectionChanged.
            _ = _callMonitor.StartAsync();

            // Sync service
            _syncService = new ContactSyncService(_egwClient, _threecxClient, _settings);
            // Each finished run goes to OnSyncCompleted, which rewrites the sync menu item.
            _syncService.SyncCompleted += OnSyncCompleted;
            _syncService.Start();
        }
        catch (Exception ex)
        {
            // Nothing is rolled back here; fields assigned before the exception stay set, and a
            // later StopServices disposes whatever was created.
            Log.Error(ex, "Errore avvio servizi");
            UpdateStatus("Errore: " + ex.Message, Color.Red);
        }
    }

    /// <summary>
    /// The monitor is given at most 3 seconds to stop; if it takes longer, disposal goes ahead
    /// anyway. Each step is skipped for a null field, so this can run when nothing was started.
    /// </summary>
    private void StopServices()
    {
        _callMonitor?.StopAsync().Wait(3000);
        _syncService?.Stop();
        _egwClient?.Dispose();
        _threecxClient?.Dispose();
        _callMonitor?.Dispose();
        _syncService?.Dispose();

        _egwClient = null;
        _threecxClient = null;
        _callMonitor = null;
        _syncService = null;
    }

    private void RestartServices()
    {
        // Services are always stopped, but restarted only if the settings now count as configured,
        // which leaves the tray idle otherwise.
        StopServices();
        if (_settings.IsConfigured)
        {
            StartServices();
        }
    }

    /// <summary>
    /// Four cases follow. When both systems have the contact, it notifies. When only EGW has it, it
    /// creates it in 3CX and notifies. When only 3CX has it, it creates it in EGW. When neither has
    /// it, it notifies with the caller data and opens the new-contact dialog. Only the first EGW
    /// match is used when several are returned. The catch keeps exceptions from escaping this async
    /// void handler.
    /// </summary>
    private async void OnIncomingCall(object? sender, CallEvent callEvent)
    {
        Log.Information("=== CHIAMATA IN ENTRATA da {Number} ({Name}) ===",
            callEvent.CallerNumber, callEvent.CallerName);

        // The services may have been stopped, for example by a restart, between the event and this
        // point.
        if (_egwClient == null || _threecxClient == null) return;

        try
        {
            // Cerca in entrambi i sistemi in parallelo
            var egwTask = _egwClient.SearchByPhoneAsync(callEvent.CallerNumber);
            var threecxTask = _threecxClient.SearchByPhoneAsync(callEvent.CallerNumber);

            // If either search throws, WhenAll rethrows and the whole call handling ends in the
            // catch below.
            await Task.WhenAll(egwTask, threecxTask);

            // Result does not block here, because WhenAll has already completed both tasks.
            var egwResults = egwTask.Result;
            var threecxContact = threecxTask.Result;

            bool inEgw = egwResults.Count > 0;
            bool in3cx = threecxContact != null;

            Log.Information("Risultato ricerca: EGW={InEgw}, 3CX={In3cx}", inEgw, in3cx);

            if (inEgw && in3cx)
            {
                // Presente in entrambi i sistemi: mostra notifica e apri scheda CRM
                var egwContact = egwResults[0];
                Log.Information("Contatto in entrambi i sistemi: {Name} (EGW id={Id})",
                    egwContact.FullName, egwContact.Id);

                ShowCallNotification(callEvent, egwContact);

                if (_settings.AutoOpenCrm)
                {
                    var url = _settings.GetEgwContactUrl(egwContact.Id);
                    OpenUrlInBrowser(url);
                }
            }
            else if (inEgw && !in3cx)
            {
                // Scrivi automaticamente in 3CX (EGW → 3CX)
                var egwContact = egwResults[0];
                Log.Information("Contatto in EGW (id={Id}), importo in 3CX: {Name}",
                    egwContact.Id, egwContact.FullName);

                // A null result only suppresses the import balloon; the notification and CRM page
                // still use the existing EGW id.
                var created = await _threecxClient.CreateContactAsync(egwContact);
                if (created != null)
                {
                    _trayIcon.ShowBalloonTip(3000, "Contatto importato in 3CX",
                        $"{egwContact.FullName} importato automaticamente",
                        ToolTipIcon.Info);
                }

                ShowCallNotification(callEvent, egwContact);

                if (_settings.AutoOpenCrm)
                {
                    var url = _settings.GetEgwContactUrl(egwContact.Id);
                    OpenUrlInBrowser(url);
                }
            }
            else if (!inEgw && in3cx)
            {
                // Scrivi automaticamente in EGW (3CX → EGW)
                Log.Information("Contatto in 3CX, importo in EGW: {Name}", threecxContact!.FullName);

                // Unlike the EGW-only branch, the CRM page needs the id returned here, so when
                // creation returns null only the notification shows.
                var egwId = await _egwClient.CreateContactAsync(threecxContact);
                if (egwId != null)
                {
                    _trayIcon.ShowBalloonTip(3000, "Contatto importato in EGW",
                        $"{threecxContact.FullName} importato automaticamente",
                        ToolTipIcon.Info);

                    ShowCallNotification(callEvent, threecxContact);

                    // Apri scheda CRM per il contatto appena importato
                    if (_settings.AutoOpenCrm)
                    {
                        var url = _settings.GetEgwContactUrl(egwId);
                        OpenUrlInBrowser(url);
                    }
                }
                else
                {
                    ShowCallNotification(callEvent, threecxContact);
                }
            }
            else
            {
                // Non trovato: mostra notifica + popup creazione nuovo contatto
                Log.Information("Contatto non trovato, apro form nuovo contatto");
                ShowCallNotification(callEvent, null);
                // The dialog runs modally on the UI thread and Invoke is synchronous, so this
                // handler resumes only after the dialog closes.
                ShowNewContactForm(callEvent);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Errore gestione chiamata in entrata");
        }
    }

    /// <summary>
    /// After OK, the contact is saved to EGW first and then to 3CX, whether or not EGW accepted it.
    /// The CRM page opens only when EGW returned an id. For example, a null EGW id and a set 3CX id
    /// produce an error balloon that names only EGW.
    /// </summary>
    private void ShowNewContactForm(CallEvent callEvent)
    {
        if (InvokeRequired)
        {
            Invoke(() => ShowNewContactForm(callEvent));
            return;
        }

        using var form = new NewContactForm(callEvent.CallerNumber, callEvent.CallerName);
        if (form.ShowDialog() == DialogResult.OK && form.CreatedContact != null)
        {
            var contact = form.CreatedContact;
            Log.Information("Nuovo contatto creato: {Name}", contact.FullName);

            // Salva in EGW (aprendo la scheda CRM), poi in 3CX
            _ = Task.Run(async () =>
            {
                try
                {
                    var egwId = await _egwClient!.CreateContactAsync(contact);
                    if (egwId != null)
                    {
                        Log.Information("Nuovo contatto salvato in EGW con ID {Id}", egwId);

                        if (_settings.AutoOpenCrm)
                        {
                            OpenUrlInBrowser(_settings.GetEgwContactUrl(egwId));
                        }
                    }

                    var tcId = await _threecxClient!.CreateContactAsync(contact);
                    if (tcId != null)
                        Log.Information("Nuovo contatto salvato in 3CX con ID {Id}", tcId);

                    // Balloons must be shown on the UI thread, because this code runs on a pool
                    // thread. A null id means that system refused the contact.
                    if (egwId != null && tcId != null)
                        Invoke(() => _trayIcon.ShowBalloonTip(3000, "Contatto creato",
                            $"{contact.FullName} salvato in EGW e 3CX", ToolTipIcon.Info));
                    else
                        Invoke(() => _trayIcon.ShowBalloonTip(3000, "Errore", $"{contact.FullName} non salvato in " +
                            (egwId == null && tcId == null ? "EGW e 3CX" : egwId == null ? "EGW" : "3CX"), ToolTipIcon.Error));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Errore salvataggio nuovo contatto");
                    Invoke(() => _trayIcon.ShowBalloonTip(3000, "Errore",
                        "Errore salvataggio contatto: " + ex.Message, ToolTipIcon.Error));
                }
            });
        }
    }

    private void OnConnectionChanged(object? sender, bool connected)
    {
        if (connected)
        {
            // UpdateStatus moves the update to the UI thread itself, so this handler can be raised
            // from the monitor's thread.
            UpdateStatus("Connesso a 3CX", Color.Green);
            Log.Information("Connesso a 3CX WebSocket");
        }
        else
        {
            UpdateStatus("Disconnesso da 3CX - riconnessione...", Color.Orange);
            Log.Warning("Disconnesso da 3CX WebSocket");
        }
    }

    private void OnSyncCompleted(object? sender, SyncReport report)
    {
        // The error count is added only when it is not zero; for example, 2 errors give "Sync: x |
        // y | 2 errori".
        var msg = $"Sync: {report.EgwTo3cx} | {report.ThreeCxToEgw}";
        if (report.Errors.Count > 0)
            msg += $" | {report.Errors.Count} errori";
        UpdateSyncStatus(msg);
    }

    private void ShowCallNotification(CallEvent call, Contact? contact)
    {
        // The check comes before the thread switch, so a disabled notification costs no Invoke.
        if (!_settings.ShowNotification) return;
        if (InvokeRequired)
        {
            Invoke(() => ShowCallNotification(call, contact));
            return;
        }

        string title, text;
        // A known contact supplies the title and its company, and an unknown caller falls back to
        // the name carried by the call event.
        if (contact != null)
        {
            title = $"Chiamata da {contact.FullName}";
            text = call.CallerNumber;
            if (!string.IsNullOrEmpty(contact.Company))
                text += $"\n{contact.Company}";
        }
        else
        {
            title = "Chiamata in entrata";
            text = call.CallerNumber;
            if (!string.IsNullOrEmpty(call.CallerName))
                text += $"\n{call.CallerName}";
        }

        // Shown for 5000 ms, longer than the 3000 ms import balloons shown just before it in the
        // one-sided cases.
        _trayIcon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
    }

    /// <summary>
    /// It is called from both the UI thread and the pool thread in ShowNewContactForm; it touches
    /// no controls, so it needs no Invoke.
    /// </summary>
    private void OpenUrlInBrowser(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser. Failures are
            // only logged. Mono's shell never reaches xdg-open for a URL, so off Windows it is
            // named directly.
            var unix = Environment.OSVersion.Platform == PlatformID.Unix;
            Process.Start(new ProcessStartInfo
            {
                FileName = unix ? "xdg-open" : url,
                Arguments = unix ? "\"" + url + "\"" : "",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Errore apertura browser per URL {Url}", url);
        }
    }

    /// <summary>
    /// Any OK restarts every service, even with no change, while Cancel leaves the running services
    /// alone.
    /// </summary>
    private void OpenSettings(object? sender, EventArgs e)
    {
        using var form = new SettingsForm(_settings);
        if (form.ShowDialog() == DialogResult.OK)
        {
            RestartServices();
        }
    }

    private async Task SyncNowAsync()
    {
        if (_syncService == null)
        {
            _trayIcon.ShowBalloonTip(2000, "EGW-3CX Bridge",
                "Servizi non avviati. Configurare prima le impostazioni.", ToolTipIcon.Warning);
            return;
        }

        // IsSyncing prevents a second run from overlapping one already in progress.
        if (_syncService.IsSyncing)
        {
            _trayIcon.ShowBalloonTip(2000, "EGW-3CX Bridge",
                "Sincronizzazione già in corso...", ToolTipIcon.Info);
            return;
        }

        UpdateSyncStatus("Sync in corso...");
        // The menu handler awaits this method, so the balloon below is shown on the UI thread once
        // the run ends.
        var report = await _syncService.RunSyncAsync();

        var msg = $"EGW→3CX: {report.EgwTo3cx}\n3CX→EGW: {report.ThreeCxToEgw}";
        if (report.Errors.Count > 0)
            msg += $"\n{report.Errors.Count} errori";

        _trayIcon.ShowBalloonTip(3000, "Sync completata", msg, ToolTipIcon.Info);
    }

    private void UpdateStatus(string text, Color color)
    {
        // Callable from any thread, because it calls itself again through Invoke when needed.
        if (InvokeRequired)
        {
            Invoke(() => UpdateStatus(text, color));
            return;
        }
        _statusItem.Text = "Stato: " + text;
        _statusItem.ForeColor = color;
        // The tooltip mirrors the status so it can be read without opening the menu. It takes at
        // most 63 characters, so a longer status, such as an error message, is cut.
        var tip = "EGW-3CX Bridge - " + text;
        // The prefix takes 17 characters, so at most 46 characters of the status text fit before
        // the cut.
        _trayIcon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
    }

    private void UpdateSyncStatus(string text)
    {
        if (InvokeRequired)
        {
            // Same thread handling as UpdateStatus, but the text is used as given, with no prefix.
            Invoke(() => UpdateSyncStatus(text));
            return;
        }
        _syncStatusItem.Text = text;
    }

    private void ExitApp()
    {
        // Services stop before the icon is disposed, so their handlers no longer reach it.
        StopServices();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        // Exit closes the form with a reason other than UserClosing, so OnFormClosing calls
        // StopServices again and finds every field already null.
        Application.Exit();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close only hides the form and keeps the tray app running; other reasons, such as
        // Application.Exit, stop the services and hide the icon.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        else
        {
            StopServices();
            _trayIcon.Visible = false;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// This forces a window handle to exist without ever showing the form. Invoke and
    /// InvokeRequired need that handle to marshal calls from background threads. A form that is
    /// never shown never raises Load, so OnLoad is called here once.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (!IsHandleCreated)
        {
            CreateHandle();
            OnLoad(EventArgs.Empty);
            // Forcing false keeps the first show request from displaying the form; later calls
            // pass their value through unchanged.
            value = false;
        }
        base.SetVisibleCore(value);
    }
}
