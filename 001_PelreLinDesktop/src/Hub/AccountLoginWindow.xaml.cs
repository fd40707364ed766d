using System.Windows;
using System.Windows.Input;
using PelreLin.Desktop.Services;

namespace PelreLin.Desktop.Hub;

/// <summary>
/// Sign-in and registration against the account server. ShowDialog is true only after a
/// successful login or registration.
/// </summary>
public partial class AccountLoginWindow : Window
{
    private readonly AccountService _account;
    private readonly AppConfig? _config;
    private readonly ConfigService? _configService;
    private readonly Action? _onProfileChanged;
    private bool _register;

    public AccountLoginWindow(AccountService account, Window? owner, AppConfig? config, ConfigService? configService, Action? onProfileChanged)
    {
        InitializeComponent();
        _account = account;
        _config = config;
        _configService = configService;
        _onProfileChanged = onProfileChanged;
        if (owner is { IsLoaded: true })
            Owner = owner;
        else
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AvatarButton.Visibility = config != null && configService != null ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) => EmailBox.Focus();
    }

    private void OnToggleMode(object sender, RoutedEventArgs e)
    {
        _register = !_register;
        TitleText.Text = _register ? "注册" : "登录";
        SubmitButton.Content = _register ? "注册" : "登录";
        ModeButton.Content = _register ? "已有账号？登录" : "没有账号？注册";
        DisplayNamePanel.Visibility = _register ? Visibility.Visible : Visibility.Collapsed;
        MessageText.Visibility = Visibility.Collapsed;
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        SubmitButton.IsEnabled = false;
        MessageText.Visibility = Visibility.Collapsed;
        try
        {
            var (ok, message) = _register
                ? await _account.RegisterAsync(EmailBox.Text, PasswordBox.Password, DisplayNameBox.Text)
                : await _account.LoginAsync(EmailBox.Text, PasswordBox.Password);
            if (ok)
            {
                DialogResult = true;
                return;
            }
            MessageText.Text = message;
            MessageText.Visibility = Visibility.Visible;
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    private void OnChangeAvatar(object sender, RoutedEventArgs e)
    {
        if (_config == null || _configService == null)
            return;
        if (HubSkinBackgroundStore.PickImage(this, "选择头像") is not { } path)
            return;
        _config.HubAvatarPath = path;
        _configService.Save(_config);
        _onProfileChanged?.Invoke();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnDragArea(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.OriginalSource is not System.Windows.Controls.Primitives.ButtonBase)
        {
            try { DragMove(); } catch { /* not pressed */ }
        }
    }
}
