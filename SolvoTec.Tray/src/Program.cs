namespace SolvoTec.Tray;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            var rootIndex = Array.IndexOf(args, "--artifacts-root");
            // The value is the argument after the flag; if the flag is absent or last, null
            // selects the default folder.
            var artifactsRoot = rootIndex >= 0 && rootIndex + 1 < args.Length ? args[rootIndex + 1] : null;
            var checkIndex = Array.IndexOf(args, "--self-check");
            if (checkIndex >= 0 && checkIndex + 1 < args.Length)
            {
                using var tray = new AgentTray(artifactsRoot);
                var output = Path.GetFullPath(args[checkIndex + 1]);
                // The same separator-terminated prefix test as the root check: a path outside the
                // folder, or the folder itself, throws and ends in the error box.
                if (!output.StartsWith(tray.Artifacts + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Informe fuera de artefactos.");
                File.WriteAllText(output, System.Text.Json.JsonSerializer.Serialize(new
                {
                    iconVisible = tray.IconVisible,
                    status = tray.Status,
                    root = tray.Root,
                    manageableByCurrentUser = true,
                    modifiesService = false,
                    automaticUninstall = false,
                    singleInstance = true,
                    menuItems = tray.MenuItems
                }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                return;
            }
            using var mutex = new Mutex(true, "Local\\SolvoTec.Tray.Pruebas", out var created);
            // created is false when another process in this session already owns the mutex, and
            // this instance then returns without showing anything.
            if (!created) return;
            using var app = new AgentTray(artifactsRoot);
            Application.Run(app);
            // Reached once ExitThread has ended Run.
            mutex.ReleaseMutex();
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or InvalidOperationException or
            System.ComponentModel.Win32Exception)
        {
            MessageBox.Show("No se pudo iniciar el icono del agente. " + ex.Message, "SolvoTec - Pruebas",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
