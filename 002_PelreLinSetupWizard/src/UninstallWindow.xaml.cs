/*
 * Runs a four-step uninstall wizard: confirm, options, uninstalling and done. The install folder
 * is resolved once when the window opens and shown with the version. `RefreshUi` maps `_step` and
 * `_busy` to panes, labels and buttons. On step 2, Next awaits `RunUninstallAsync`, which passes
 * the three option checkboxes to `InstallService.UninstallAsync` and always ends on step 4, with
 * the wording chosen by result and by the user-data option.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using MessageBox = System.Windows.MessageBox;

namespace PelreLin.SetupWizard;

public partial class UninstallWindow : Window
{
    /// <summary>
    /// Fixed at construction; the uninstall and the info text both use this value.
    /// </summary>
    private readonly string _installDir;
    private int _step = 1;
    private bool _busy;

    public UninstallWindow(string? installDirHint)
    {
        InitializeComponent();
        _installDir = SetupPaths.ResolveInstalledDir(installDirHint) ?? SetupPaths.DefaultInstallDir;
        InfoText.Text = string.Format(WizardStrings.VersionLocationFmt, SetupPaths.Version, _installDir);
        RefreshUi();
    }

    private void RefreshUi()
    {
        Pane1.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Pane2.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Pane3.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;
        Pane4.Visibility = _step == 4 ? Visibility.Visible : Visibility.Collapsed;

        SetStepLabel(Step1Label, 1, WizardStrings.Confirm);
        SetStepLabel(Step2Label, 2, WizardStrings.Options);
        SetStepLabel(Step3Label, 3, WizardStrings.Uninstalling);
        SetStepLabel(Step4Label, 4, WizardStrings.Done);

        // Back only from options to confirm; once uninstalling starts the flow cannot return, and
        // Cancel is off on the done page.
        BackButton.IsEnabled = !_busy && _step == 2;
        CancelButton.IsEnabled = !_busy && _step < 4;
        NextButton.IsEnabled = !_busy;
        NextButton.Content = _step == 2 ? WizardStrings.Uninstall : _step == 4 ? WizardStrings.Done : WizardStrings.Next;
    }

    private void SetStepLabel(System.Windows.Controls.TextBlock label, int index, string name)
    {
        var active = _step == index;
        label.Text = active ? WizardStrings.StepActivePrefix + name : "  " + name;
        label.Foreground = active
            ? new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x7E, 0xB6, 0xFF))
            : (System.Windows.Media.Brush)FindResource("MutedBrush");
        label.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        if (_step == 2) { _step = 1; RefreshUi(); }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();

    private async void OnNextClick(object sender, RoutedEventArgs e)
    {
        // Step 3 never reaches here because `_busy` disables Next while it runs.
        if (_step == 4) { Close(); return; }
        if (_step == 1) { _step = 2; RefreshUi(); return; }
        if (_step == 2) await RunUninstallAsync();
    }

    private async Task RunUninstallAsync()
    {
        // Set before the await so every button stays disabled during removal.
        _busy = true;
        _step = 3;
        RefreshUi();

        ProgressFill.Width = 0;
        ProgressHint.Text = WizardStrings.UninstallingEllipsis;
        ErrorText.Visibility = Visibility.Collapsed;

        // Same mapping as the installer: the percentage is clamped to 0 to 100 for the bar width,
        // e.g. p = 50 on a 300 px parent gives 150 px.
        var progress = new Progress<double>(p =>
        {
            var parentWidth = ((System.Windows.FrameworkElement)ProgressFill.Parent).ActualWidth;
            ProgressFill.Width = Math.Max(0, parentWidth * Math.Clamp(p, 0, 100) / 100.0);
            ProgressHint.Text = string.Format(WizardStrings.ProgressFmt, p);
        });

        try
        {
            // The checkbox values are read before the await starts. Without `ConfigureAwait`, WPF
            // resumes on the UI thread, so the updates below are allowed.
            await InstallService.UninstallAsync(
                _installDir,
                ShortcutsCheck.IsChecked == true,
                UserDataCheck.IsChecked == true,
                AutostartCheck.IsChecked == true,
                progress);

            // The success message depends on whether user data was asked to be removed.
            DoneText.Text = UserDataCheck.IsChecked == true
                ? WizardStrings.UninstalledCleared
                : WizardStrings.UninstalledKept;
            _step = 4;
        }
        catch (Exception ex)
        {
            // Any exception still lands on step 4, with the message shown and a note that files
            // may remain.
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
            DoneText.Text = WizardStrings.UninstallPartial;
            _step = 4;
        }
        finally
        {
            // Runs after success or failure, re-enabling Next as Done.
            _busy = false;
            RefreshUi();
        }
    }
}
