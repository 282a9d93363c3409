/*
 * Keeps a Workspace as indented JSON in one directory. Save writes a temp file, copies the live
 * file to .bak, then moves the temp over it, so Load has a fallback copy; both methods hold the
 * same lock.
 */
using System.Text.Json;

namespace Roip.Dispatch;

public sealed class WorkspaceStore
{
    private string directory;
    private readonly object gate = new();
    public WorkspaceStore(string directory) => this.directory = directory;
    public string FilePath => Path.Combine(directory, "workspace.json");
    /// <summary>Reads workspace.json, then the .bak copy that Save keeps, then the defaults.</summary>
    public Workspace Load()
    {
        lock (gate)
        {
            foreach (var path in new[] { FilePath, FilePath + ".bak" })
            {
                try
                {
                    // A missing, unreadable or malformed file, or one holding JSON null, falls
                    // through to the next candidate.
                    if (File.Exists(path) && JsonSerializer.Deserialize<Workspace>(File.ReadAllText(path)) is { } workspace) return workspace;
                }
                catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
            }
            return new Workspace();
        }
    }

    public void Save(Workspace workspace)
    {
        lock (gate)
        {
            Directory.CreateDirectory(directory);
            var temp = FilePath + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, workspace, new JsonSerializerOptions { WriteIndented = true });
                // Forces the bytes to disk before the temp file replaces the live one.
                stream.Flush(true);
            }
            // Each save overwrites the older .bak with the last good file.
            if (File.Exists(FilePath)) File.Copy(FilePath, FilePath + ".bak", true);
            File.Move(temp, FilePath, true);
        }
    }
}
