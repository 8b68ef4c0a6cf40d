/*
 * Confines the agent's working folders. The constructor requires a root inside the artifacts
 * agent-tests folder, or a fixed definitive root when the caller allows it, and then creates the
 * standard subfolders. At resolves later paths under Root. Guard rejects links anywhere along a
 * path.
 */
namespace SolvoTec.Agent;

public sealed class AgentPaths
{
    public string Root { get; }
    public string Artifacts { get; }
    public bool DefinitiveRoot { get; }
    public bool FlatOutput { get; }
    public AgentPaths(string root, string artifacts, bool allowDefinitiveRoot = false, bool flatOutput = false)
    {
        Artifacts = Path.GetFullPath(artifacts);
        // Only the final folder name is checked, so any directory called SolvoTec.Artifacts
        // passes.
        if (new DirectoryInfo(Artifacts).Name != "SolvoTec.Artifacts")
            throw new InvalidDataException("Raíz de artefactos inválida.");
        Root = Path.GetFullPath(root);
        // The trailing separator means Root must be a subfolder: a root of
        // ...\SolvoTec.Artifacts\agent-tests\run1 passes, while ...\agent-tests itself fails the
        // check below.
        var artifactAgentRoot = Path.Combine(Artifacts, "agent-tests") + Path.DirectorySeparatorChar;
        DefinitiveRoot = allowDefinitiveRoot && Root.TrimEnd(Path.DirectorySeparatorChar).Equals(@"C:\SolvoTec", StringComparison.OrdinalIgnoreCase);
        if (!DefinitiveRoot && !Root.StartsWith(artifactAgentRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Agente restringido a Artifacts/agent-tests/<instancia>.");
        FlatOutput = DefinitiveRoot || flatOutput;
        Guard(Root);
        foreach (var dir in new[] { "CANCELAR", "CANCELADOS", "CERT", "ENVIADOS", "ERROR", "LOG", "NOMINA", "TXT", "VALIDAR", "WORK", "STATE", "STAGING" })
            Directory.CreateDirectory(At(dir));
    }
    public string At(params string[] parts)
    {
        var path = Path.GetFullPath(Path.Combine([Root, .. parts]));
        // Root itself and anything that climbs out, such as At("..", "x"), fail here because the
        // result must extend Root plus a separator.
        if (!path.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Ruta fuera del agente de pruebas.");
        Guard(path);
        return path;
    }
    public static void Guard(string path)
    {
        for (var dir = new DirectoryInfo(Path.GetFullPath(path)); dir is not null; dir = dir.Parent)
            if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("No se admiten enlaces en rutas del agente.");
        // DirectoryInfo reports Exists as false for a file, so the loop above never checks a file
        // path's own link flag; this check covers it.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("No se admiten archivos enlazados.");
    }
}
