namespace PelreLin.Desktop.Services;

/// <summary>One module of the store's compiled-in catalogue.</summary>
public sealed class StoreModule
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Tagline { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>"developer" or "productivity".</summary>
    public string Category { get; init; } = "productivity";
    /// <summary>The hub tab that shows the module.</summary>
    public string HubTab { get; init; } = "";
    public string LatestVersion { get; init; } = "1.0.0";
    public bool Embedded { get; init; } = true;
    /// <summary>A tab that is always there; it cannot be installed or uninstalled.</summary>
    public bool BuiltinTab { get; init; }
    public bool ComingSoon { get; init; }
    public IReadOnlyList<string> Permissions { get; init; } = [];
}

/// <summary>A catalogue module together with its install state.</summary>
public sealed class StoreModuleView
{
    public required StoreModule Module { get; init; }
    public bool IsInstalled { get; init; }
    public string? InstalledVersion { get; init; }
    public bool CanInstall => !Module.ComingSoon && !IsInstalled;
    public bool CanUninstall => IsInstalled && !Module.BuiltinTab;
    public bool HasUpdate => IsInstalled && !Module.BuiltinTab && InstalledVersion != null
        && UpdateCheckService.CompareSemVer(Module.LatestVersion, InstalledVersion) > 0;
}
