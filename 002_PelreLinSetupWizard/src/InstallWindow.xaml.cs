/*
 * Runs a five-step install wizard: welcome, install location, options, installing and done, with
 * one pane per step. Each change to `_step` or `_busy` is followed by `RefreshUi`, which derives
 * pane visibility, step labels and button states from those two fields alone. Next moves forward.
 * On step 3 it awaits `RunInstallAsync`. That method prefers the silent setup executable passed in
 * and otherwise copies from the payload folder next to the wizard. Success and failure both end on
 * step 5, where a failure leaves `ErrorText` visible and that blocks the optional app launch.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace PelreLin.SetupWizard;

public partial class InstallWindow : Window
{
    /// <summary>
    /// Used only if it is non-empty and the file still exists when the install runs; otherwise the
    /// payload folder is the source.
    /// </summary>
    private readonly string? _setupExe;
    /// <summary>
    /// The wizard's own folder when it holds the app executable, else null.
    /// </summary>
    private readonly string? _payloadDir;
    /// <summary>
    /// Current pane from 1 to 5.
    /// </summary>
    private int _step = 1;
    /// <summary>
    /// True while an install runs; `RefreshUi` then disables Back, Cancel and Next.
    /// </summary>
    private bool _busy;

    public InstallWindow(string? setupExe)
    {
        InitializeComponent();
        _setupExe = setupExe;
        _payloadDir = SetupPaths.ResolvePayloadDir();

        PathBox.Text = SetupPaths.DefaultInstallDir;
        // With no source at all the error is shown at once, but Next stays enabled. Reaching step
        // 3 then throws `NoInstallSource` inside `RunInstallAsync` and ends on the failure page.
        if (_setupExe is null && _payloadDir is null)
        {
            ErrorText.Text = WizardStrings.NoSetupPackage;
            ErrorText.Visibility = Visibility.Visible;
        }

        RefreshUi();
    }

    private void RefreshUi()
    {
        Pane1.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        Pane2.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        Pane3.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;
        Pane4.Visibility = _step == 4 ? Visibility.Visible : Visibility.Collapsed;
        Pane5.Visibility = _step == 5 ? Visibility.Visible : Visibility.Collapsed;

        SetStepLabel(Step1Label, 1, WizardStrings.Welcome);
        SetStepLabel(Step2Label, 2, WizardStrings.InstallLocation);
        SetStepLabel(Step3Label, 3, WizardStrings.InstallOptions);
        SetStepLabel(Step4Label, 4, WizardStrings.Installing);
        SetStepLabel(Step5Label, 5, WizardStrings.Done);

        // Back works only on steps 2 and 3, so an install cannot be revisited. Cancel is off on
        // step 5, where Next turns into Done.
        BackButton.IsEnabled = !_busy && _step is > 1 and < 4;
        CancelButton.IsEnabled = !_busy && _step < 5;
        NextButton.IsEnabled = !_busy;
        NextButton.Content = _step == 3 ? WizardStrings.Install : _step == 5 ? WizardStrings.Done : WizardStrings.Next;

        // `RunInstallAsync` reads the confirm box, not `DesktopCheck`. It is reset from
        // `DesktopCheck` each time step 3 is shown, so going back and changing the first box
        // carries over.
        if (_step == 3)
            DesktopConfirmCheck.IsChecked = DesktopCheck.IsChecked;
    }

    /// <summary>
    /// The active step gets the arrow prefix, a fixed RGB brush and semibold. Others get two spaces
    /// in place of the two-character prefix, so names stay aligned.
    /// </summary>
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

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        // WinForms dialog, disposed by `using`. It opens on the path currently typed.
        using var dialog = new FolderBrowserDialog
        {
            SelectedPath = PathBox.Text,
            Description = WizardStrings.BrowseFolder
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            PathBox.Text = dialog.SelectedPath;
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        // Same range as the Back button's enablement, so a stray click outside it does nothing.
        if (_step is > 1 and < 4)
        {
            _step--;
            RefreshUi();
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();

    private async void OnNextClick(object sender, RoutedEventArgs e)
    {
        if (_step == 5)
        {
            // `RunInstallAsync` collapses `ErrorText` when it starts, so at step 5 its visibility
            // reflects only the install result.
            if (LaunchCheck.IsChecked == true && ErrorText.Visibility != Visibility.Visible)
                InstallService.LaunchApp(PathBox.Text.Trim());
            Close();
            return;
        }

        if (_step == 2)
        {
            // Only empty or whitespace paths are rejected here; the folder is not checked for
            // existence.
            if (string.IsNullOrWhiteSpace(PathBox.Text))
            {
                MessageBox.Show(WizardStrings.ChooseFolder, SetupPaths.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _step = 3;
            RefreshUi();
            return;
        }

        if (_step == 3)
        {
            // `RunInstallAsync` catches every exception itself, so nothing escapes this async void
            // handler.
            await RunInstallAsync();
            return;
        }

        // Only step 1 gets here: steps 2, 3 and 5 return above, and step 4 has Next disabled until
        // the install moves on to 5.
        _step++;
        RefreshUi();
    }

    private async Task RunInstallAsync()
    {
        // Set before any await so the buttons are disabled for the whole install.
        _busy = true;
        _step = 4;
        RefreshUi();

        ProgressFill.Width = 0;
        ProgressHint.Text = WizardStrings.InstallingEllipsis;
        ErrorText.Visibility = Visibility.Collapsed;

        // All choices are read up front on the UI thread; the start-menu option is used only by
        // the copy path.
        var installDir = PathBox.Text.Trim();
        var desktop = DesktopConfirmCheck.IsChecked == true;
        var autostart = AutostartCheck.IsChecked == true;
        var startMenu = StartMenuCheck.IsChecked == true;

        // Created on the UI thread, so the callback runs there. Example: parent 400 px and p = 25
        // gives a width of 100; p = 130 is clamped to 400, while the hint still shows the raw
        // value.
        var progress = new Progress<double>(p =>
        {
            var parentWidth = ((System.Windows.FrameworkElement)ProgressFill.Parent).ActualWidth;
            ProgressFill.Width = Math.Max(0, parentWidth * Math.Clamp(p, 0, 100) / 100.0);
            ProgressHint.Text = string.Format(WizardStrings.ProgressFmt, p);
        });

        try
        {
            if (!string.IsNullOrEmpty(_setupExe) && File.Exists(_setupExe))
            {
                // `ConfigureAwait(true)` resumes on the UI thread, so the control updates after it
                // are allowed.
                await InstallService.RunSilentNsisAsync(
                    _setupExe, installDir, desktop, autostart, progress).ConfigureAwait(true);
            }
            else if (!string.IsNullOrEmpty(_payloadDir))
            {
                await InstallService.CopyInstallAsync(
                    _payloadDir,
                    installDir,
                    desktop,
                    autostart,
                    startMenu,
                    SetupPaths.Version,
                    progress).ConfigureAwait(true);
            }
            else
            {
                throw new InvalidOperationException(WizardStrings.NoInstallSource);
            }

            DoneText.Text = string.Format(WizardStrings.InstalledToFmt, installDir);
            _step = 5;
        }
        catch (Exception ex)
        {
            // Any failure still moves to step 5, showing the exception message and unticking
            // launch.
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
            DoneText.Text = WizardStrings.InstallFailed;
            LaunchCheck.IsChecked = false;
            _step = 5;
        }
        finally
        {
            // Runs after success or failure, re-enabling Next as Done.
            _busy = false;
            RefreshUi();
        }
    }
}
