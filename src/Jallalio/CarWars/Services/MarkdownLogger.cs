namespace Jallalio.CarWars.Services;

/// <summary>
/// Collects the Markdown log of a game and writes it; dice faces only when verbose.
/// </summary>
public class MarkdownLogger
{
    private readonly List<string> lines = [];

    public bool Verbose { get; set; }

    public void Start() => lines.Clear();

    public void Log(string line) => lines.Add(line);

    public void Dice(string line)
    {
        if (Verbose) lines.Add("  - " + line);
    }

    public void Save(string path)
    {
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is string dir) Directory.CreateDirectory(dir);
        File.WriteAllLines(path, lines);
    }
}
