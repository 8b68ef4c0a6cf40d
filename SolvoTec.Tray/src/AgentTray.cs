/*
 * Runs a notification-area icon that reports the state of a Windows service and opens three
 * working folders under a root directory. RefreshStatus reads a JSON config under the artifacts
 * folder to choose the root and a reader-pending flag. It then queries the service and writes the
 * result into the disabled first menu item and the icon tooltip. It runs at construction, on every
 * menu opening, from the refresh item, and every 30 seconds from a UI timer. Folder commands
 * resolve against the current Root, which keeps its default until a config value passes the check.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text.Json;

namespace SolvoTec.Tray;

sealed class AgentTray : ApplicationContext
{
    const string ServiceName = "SolvoTec.Agent.Pruebas";
    public string Artifacts { get; }
    /// <summary>
    /// This is the default root. Only a config value that equals it or lies inside the artifacts
    /// agent-tests folder replaces it.
    /// </summary>
    public string Root { get; private set; } = @"C:\SolvoTec";
    public string Status { get; private set; } = "Estado no disponible";
    public bool IconVisible => icon.Visible;
    /// <summary>
    /// A snapshot of the menu captions, used by the self-check report; a null caption becomes an
    /// empty string.
    /// </summary>
    public string[] MenuItems => [.. menu.Items.Cast<ToolStripItem>().Select(i => i.Text ?? "")];
    readonly NotifyIcon icon;
    readonly System.Drawing.Icon brand;
    readonly ContextMenuStrip menu;
    readonly ToolStripMenuItem state;
    readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// This is true only when the config's readerReady property is the JSON literal false. A
    /// missing or non-boolean property reads as not pending, and a missing config file keeps the
    /// last value.
    /// </summary>
    bool readerPending;

    public AgentTray(string? artifactsRoot)
    {
        // Without a root, the data folder the updater installs to.
        Artifacts = Path.GetFullPath(artifactsRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Norvale", "SolvoTec.Artifacts"));
        // No art ships with the tray: the icon is a blank placeholder.
        using (var blank = new System.Drawing.Bitmap(16, 16)) brand = System.Drawing.Icon.FromHandle(blank.GetHicon());
        state = new ToolStripMenuItem("Servicio: " + Status) { Enabled = false };
        menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[] { state, new ToolStripMenuItem("Abrir TXT", null, OnOpenTxt), new ToolStripMenuItem("Abrir LOG", null, OnOpenLog),
            new ToolStripMenuItem("Abrir ENVIADOS", null, OnOpenSent), new ToolStripMenuItem("Actualizar estado", null, OnRefresh), new ToolStripMenuItem("Salir", null, OnExit) });
        menu.Opening += OnMenuOpening;
        icon = new NotifyIcon { Icon = brand, ContextMenuStrip = menu, Text = "SolvoTec - Pruebas", Visible = true };
        icon.DoubleClick += OnIconDoubleClick;
        // The Windows Forms timer fires on the UI thread every 30 seconds, so RefreshStatus can
        // update the menu and icon directly.
        timer = new System.Windows.Forms.Timer { Interval = 30000 };
        timer.Tick += OnTimerTick;
        timer.Start();
        // This must come after icon and state are created, since RefreshStatus writes to both.
        RefreshStatus();
    }

    void RefreshStatus()
    {
        var config = Path.Combine(Artifacts, "agent-config", "active-root.json");
        try
        {
            if (File.Exists(config))
            {
                using var configDoc = JsonDocument.Parse(File.ReadAllText(config));
                var root = configDoc.RootElement.GetProperty("root").GetString();
                // The default root is accepted as written, or any path whose full form starts with
                // the artifacts agent-tests folder plus a separator, ignoring case. The separator
                // stops a sibling such as agent-tests2 from matching. Root keeps the raw string,
                // not the full path, and any other value leaves Root unchanged.
                if (root == @"C:\SolvoTec" || (root is not null &&
                    Path.GetFullPath(root).StartsWith(Path.Combine(Artifacts, "agent-tests") +
                    Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    Root = root;
                readerPending = configDoc.RootElement.TryGetProperty("readerReady", out var ready) &&
                    ready.ValueKind == JsonValueKind.False;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or
            KeyNotFoundException) { }
        try
        {
            using var service = new ServiceController(ServiceName);
            // Reading Status is what contacts the service manager. Any state not listed, such as a
            // continue pending, falls to the generic transition text.
            Status = service.Status switch
            {
                ServiceControllerStatus.Running => "En ejecución",
                ServiceControllerStatus.Stopped => "Detenido",
                ServiceControllerStatus.StartPending => "Iniciando",
                ServiceControllerStatus.StopPending => "Deteniendo",
                ServiceControllerStatus.Paused => "En pausa",
                _ => "En transición"
            };
        }
        catch (InvalidOperationException ex)
        {
            // Native error 1060 is the Windows code for a service that does not exist, so it shows
            // as not installed; any other inner cause gives the unavailable text.
            Status = ex.InnerException is Win32Exception win && win.NativeErrorCode == 1060
                ? "No instalado" : "Estado no disponible";
        }
        catch (Win32Exception) { Status = "Sin acceso al estado"; }
        // Where there is no service manager (Mono off Windows), the state cannot be read.
        catch (Exception ex) when (ex is NotImplementedException or PlatformNotSupportedException) { Status = "Estado no disponible"; }
        // Both labels get the same suffix; for example, Running with the flag set gives "Servicio:
        // En ejecución | Lector pendiente".
        state.Text = $"Servicio: {Status}" + (readerPending ? " | Lector pendiente" : "");
        icon.Text = $"SolvoTec - Pruebas | {Status}" + (readerPending ? " | Lector pendiente" : "");
    }

    void OpenFolder(string name)
    {
        var path = Path.Combine(Root, name);
        // Walks from the target up to the drive root and refuses if any existing level is a
        // reparse point, such as a symbolic link or junction. Levels that do not exist are
        // skipped.
        for (var item = new DirectoryInfo(path); item is not null; item = item.Parent)
            if (item.Exists && item.Attributes.HasFlag(FileAttributes.ReparsePoint)) {
                MessageBox.Show("No se abren rutas enlazadas.", "SolvoTec - Pruebas"); return; }
        if (!Directory.Exists(path))
        {
            MessageBox.Show("Instala e inicia el servicio de pruebas para crear esta carpeta.",
                "SolvoTec - Pruebas");
            return;
        }
        try
        {
            // Shell execute passes the folder path to the shell, which opens it with the default
            // folder handler.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            MessageBox.Show("No se pudo abrir la carpeta.", "SolvoTec - Pruebas");
        }
    }

    /// <summary>
    /// The timer stops first so that no tick refreshes a disposed icon. Hiding the icon before
    /// disposing it removes it from the notification area at once.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            timer.Stop();
            timer.Dispose();
            icon.Visible = false;
            icon.Dispose();
            brand.Dispose();
            menu.Dispose();
        }
        base.Dispose(disposing);
    }

    void OnOpenTxt(object? sender, EventArgs e) => OpenFolder("TXT");

    void OnOpenLog(object? sender, EventArgs e) => OpenFolder("LOG");

    void OnOpenSent(object? sender, EventArgs e) => OpenFolder("ENVIADOS");

    void OnRefresh(object? sender, EventArgs e) => RefreshStatus();

    /// <summary>
    /// ExitThread ends the message loop started by Application.Run, which returns control to Main.
    /// </summary>
    void OnExit(object? sender, EventArgs e) => ExitThread();

    void OnIconDoubleClick(object? sender, EventArgs e) => OpenFolder("TXT");

    void OnMenuOpening(object? sender, CancelEventArgs e) => RefreshStatus();

    void OnTimerTick(object? sender, EventArgs e) => RefreshStatus();
}
