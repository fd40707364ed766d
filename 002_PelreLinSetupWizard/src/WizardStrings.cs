/*
 * Collects every user-visible text in the wizard as Chinese constants. The install and uninstall
 * windows reference them by name. Entries ending in `Fmt` carry `{0}`/`{1}` placeholders that
 * callers fill with `string.Format`.
 */
namespace PelreLin.SetupWizard;

/// <summary>
/// Texts shared across the wizard.
/// </summary>
internal static class WizardStrings
{
    // 步骤导航
    public const string Welcome = "欢迎";
    /// <summary>
    /// These name the five install steps, in the order the install window labels them.
    /// </summary>
    public const string InstallLocation = "安装位置";
    public const string InstallOptions = "安装选项";
    public const string Installing = "正在安装";
    public const string Done = "完成";

    // 按钮 / 通用
    public const string Next = "下一步";
    public const string Install = "安装";
    public const string Back = "上一步";
    public const string Cancel = "取消";
    public const string Uninstall = "卸载";

    // 卸载流程的步骤名
    public const string Confirm = "确认";
    /// <summary>
    /// With `Done`, these name the uninstall window's four steps.
    /// </summary>
    public const string Options = "选项";
    public const string Uninstalling = "正在卸载";

    /// <summary>
    /// Two characters long, matching the two-space indent `SetStepLabel` gives inactive steps so
    /// names line up.
    /// </summary>
    public const string StepActivePrefix = "▸ ";

    // 启动校验
    public const string NoSetupPackage =
        "未找到安装包或程序文件。请通过 PelreLin-Setup.exe 启动本向导。";

    // 安装步骤
    public const string BrowseFolder = "选择 PelreLin 安装目录";
    public const string ChooseFolder = "请选择安装目录。";
    public const string InstallingEllipsis = "正在安装…";
    /// <summary>
    /// `{0:0}` rounds to a whole number, e.g. 42.6 shows as 43; the raw unclamped progress value is
    /// passed.
    /// </summary>
    public const string ProgressFmt = "进度 {0:0}%";
    public const string NoInstallSource = "未找到可用的安装源。";
    /// <summary>
    /// The newline puts the install path on its own line.
    /// </summary>
    public const string InstalledToFmt = "PelreLin 已成功安装到：\n{0}";
    public const string InstallFailed = "安装未能完成。";

    // InstallService
    public const string CannotStartSetup = "无法启动安装包。";
    /// <summary>
    /// `{0}` takes the exit code.
    /// </summary>
    public const string InstallExitCodeFmt = "安装失败，退出码 {0}。";
    public const string MissingExeFmt = "源目录缺少 {0}。";

    // App
    public const string WizardStartFailedFmt = "安装向导启动失败：\n{0}";
    public const string WizardErrorFmt = "安装向导发生错误：\n{0}";

    // 卸载流程
    public const string VersionLocationFmt = "当前版本：v{0}\n安装位置：{1}";
    public const string UninstallingEllipsis = "正在卸载…";
    public const string UninstalledCleared = "PelreLin 已从本计算机移除，用户数据也已清除。";
    public const string UninstalledKept = "PelreLin 已从本计算机移除。用户配置已保留，可在下次安装时继续使用。";
    public const string UninstallPartial = "卸载过程中出现问题，部分文件可能仍保留。";
    /// <summary>
    /// `{0}` takes a name placed after the uninstall word.
    /// </summary>
    public const string UninstallShortcut = "卸载 {0}";
}
