/*
 * Derives a workspace's database, finds, import and export paths from one root, made absolute
 * first so relative roots resolve against the current directory.
 */
namespace Finance.Manager;

public sealed record WorkspaceInfo(
    string RootPath,
    string DatabasePath,
    string FindsPath,
    string ImportPath,
    string ExportPath)
{
    public static WorkspaceInfo FromRoot(string rootPath)
    {
        var root = Path.GetFullPath(rootPath);
        return new WorkspaceInfo(
            root,
            Path.Combine(root, "db", "finance-manager.db"),
            Path.Combine(root, "finds"),
            Path.Combine(root, "import"),
            Path.Combine(root, "export"));
    }
}
