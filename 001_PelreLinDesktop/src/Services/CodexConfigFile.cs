namespace PelreLin.Desktop.Services;

/// <summary>
/// The Codex CLI's config.toml (in $CODEX_HOME, else %USERPROFILE%\.codex), shared by the relay
/// and the Codex pool: each one that connects writes a marked provider block and points
/// model_provider at it, and whichever holds the file is the one connected.
/// </summary>
internal static class CodexConfigFile
{
    private const string Begin = "# >>> pelrelin";
    private const string End = "# <<< pelrelin";
    private const string Disabled = "# pelrelin-disabled: ";

    public static string FilePath
    {
        get
        {
            var home = Environment.GetEnvironmentVariable("CODEX_HOME");
            if (string.IsNullOrWhiteSpace(home))
                home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
            return Path.Combine(home, "config.toml");
        }
    }

    /// <summary>The provider id this program wrote into model_provider, or null when it holds nothing.</summary>
    public static string? ActiveProvider()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;
            var inBlock = false;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                if (line.StartsWith(Begin, StringComparison.Ordinal)) inBlock = true;
                else if (line.StartsWith(End, StringComparison.Ordinal)) inBlock = false;
                else if (inBlock && line.StartsWith("model_provider", StringComparison.Ordinal))
                    return line.Split('=', 2)[1].Trim().Trim('"');
            }
        }
        catch { /* unreadable: nobody holds it */ }
        return null;
    }

    /// <summary>Points the CLI at <paramref name="baseUrl"/>, replacing whatever this program wrote before.</summary>
    public static void Write(string providerId, string name, string baseUrl, string? apiKey)
    {
        var rest = Strip(ReadLines());
        // Top-level keys come before the first table; the user's own model_provider is set aside.
        var firstTable = rest.FindIndex(l => l.TrimStart().StartsWith('['));
        for (var i = 0; i < (firstTable < 0 ? rest.Count : firstTable); i++)
        {
            if (rest[i].TrimStart().StartsWith("model_provider", StringComparison.Ordinal))
                rest[i] = Disabled + rest[i];
        }

        var lines = new List<string> { Begin, $"model_provider = \"{providerId}\"", End };
        lines.AddRange(rest);
        lines.Add(Begin);
        lines.Add($"[model_providers.{providerId}]");
        lines.Add($"name = \"{Escape(name)}\"");
        lines.Add($"base_url = \"{Escape(baseUrl)}\"");
        lines.Add("wire_api = \"responses\"");
        if (!string.IsNullOrEmpty(apiKey))
            lines.Add($"experimental_bearer_token = \"{Escape(apiKey)}\"");
        lines.Add(End);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllLines(FilePath, lines);
    }

    /// <summary>Removes what this program wrote, when <paramref name="providerId"/> holds the file.</summary>
    public static void Clear(string providerId)
    {
        if (ActiveProvider() != providerId)
            return;
        File.WriteAllLines(FilePath, Strip(ReadLines()));
    }

    private static List<string> ReadLines() =>
        File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();

    private static List<string> Strip(List<string> lines)
    {
        var kept = new List<string>();
        var inBlock = false;
        foreach (var line in lines)
        {
            if (line.StartsWith(Begin, StringComparison.Ordinal)) { inBlock = true; continue; }
            if (line.StartsWith(End, StringComparison.Ordinal)) { inBlock = false; continue; }
            if (!inBlock)
                kept.Add(line.StartsWith(Disabled, StringComparison.Ordinal) ? line[Disabled.Length..] : line);
        }
        return kept;
    }

    private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
