using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.ViewModels;
using SELNOLIA.Security.Authentication;

namespace SELNOLIA.Desktop.Views
{
    public partial class LoginWindow : Window
    {
        private static readonly string RememberedUserFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RENTATRO", "SELNOLIA Enterprise", "Preferences", "login-user.txt");

        private readonly IDesktopSignInWorkflow _signInWorkflow;
        private readonly LocalizationService _localizationService = new();
        private readonly SeasonalLoginThemeService _themeService = new();
        private readonly LoginViewModel _viewModel;
        private bool _closed;
        private bool _signingIn;

        public LoginWindow() : this(new LocalDesktopSignInWorkflow())
        {
        }

        internal LoginWindow(IDesktopSignInWorkflow signInWorkflow)
        {
            _signInWorkflow = signInWorkflow ?? throw new ArgumentNullException(nameof(signInWorkflow));
            InitializeComponent();
            _viewModel = new LoginViewModel();
            DataContext = _viewModel;
            AplicarIdioma();
            AplicarTema();
            CargarUsuarioRecordado();
            Loaded += (_, _) =>
            {
                if (string.IsNullOrEmpty(_viewModel.Usuario)) TxtUsuario.Focus();
                else TxtPassword.Focus();
            };
            Closed += (_, _) =>
            {
                _closed = true;
                TxtPassword.Clear();
            };
        }

        private void AplicarIdioma()
        {
            Title = _localizationService.T("Login.Title");
            TxtTagline.Text = _localizationService.T("Login.Tagline");
            TxtModulos.Text = _localizationService.T("Login.Modules");
            TxtIniciarSesion.Text = _localizationService.T("Login.SignIn");
            TxtAcceso.Text = _localizationService.T("Login.Access");
            LblUsuario.Text = _localizationService.T("Login.User");
            LblPassword.Text = _localizationService.T("Login.Password");
            ChkRecordarUsuario.Content = _localizationService.T("Login.RememberUser");
            BtnIngresar.Content = _localizationService.T("Login.SignIn");
            BtnOlvideUsuario.Content = _localizationService.T("Login.ForgotUser");
            BtnOlvidePassword.Content = _localizationService.T("Login.ForgotPassword");
            TxtEstadoSistema.Text = _localizationService.T("Login.SystemStatus");
            ChkTemaEstacional.Content = _localizationService.T("Login.SeasonalTheme");
        }

        private void AplicarTema()
        {
            var theme = _themeService.GetThemeForToday();
            ChkTemaEstacional.IsChecked = _themeService.IsEnabled();
            LeftPanel.Background = SeasonalLoginThemeService.ToBrush(theme.LeftBackground);
            Background = SeasonalLoginThemeService.ToBrush(theme.RightBackground);
            RightPanel.Background = SeasonalLoginThemeService.ToBrush(theme.PanelBackground);
            RightPanel.BorderBrush = SeasonalLoginThemeService.ToBrush(theme.PanelBorder);
            TxtUsuario.BorderBrush = TxtPassword.BorderBrush = SeasonalLoginThemeService.ToBrush(theme.FieldBorder);
            BtnIngresar.Background = SeasonalLoginThemeService.ToBrush(theme.ButtonPrimary);
            TxtDecoracion.Foreground = SeasonalLoginThemeService.ToBrush(theme.DecorativeForeground);
            var name = SeasonalLoginThemeService.GetLocalizedThemeName(theme.DisplayNameKey, _localizationService);
            TxtDecoracion.Text = theme.IsOriginal
                ? _localizationService.T("Login.SeasonOriginalActive")
                : string.Format(_localizationService.T("Login.SeasonActive"), name);
            var artwork = Path.Combine(AppContext.BaseDirectory, "Assets", "Login", theme.ArtworkFileName);
            ImgArtwork.Source = File.Exists(artwork) ? new BitmapImage(new Uri(artwork)) : null;
        }

        private void ChkTemaEstacional_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            _themeService.SetEnabled(ChkTemaEstacional.IsChecked == true);
            AplicarTema();
        }

        private void CargarUsuarioRecordado()
        {
            try
            {
                if (!File.Exists(RememberedUserFile)) return;
                _viewModel.Usuario = File.ReadAllText(RememberedUserFile).Trim();
                ChkRecordarUsuario.IsChecked = _viewModel.Usuario.Length > 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // La preferencia visual no impide el acceso.
            }
        }

        private void GuardarUsuarioRecordado(string usuario)
        {
            try
            {
                if (ChkRecordarUsuario.IsChecked == true)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(RememberedUserFile)!);
                    File.WriteAllText(RememberedUserFile, usuario);
                }
                else if (File.Exists(RememberedUserFile))
                {
                    File.Delete(RememberedUserFile);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // La preferencia visual no impide el acceso.
            }
        }

        private async void BtnIngresar_Click(object sender, RoutedEventArgs e)
        {
            if (_signingIn || _closed) return;
            var usuario = _viewModel.Usuario.Trim();
            var password = TxtPassword.Password;
            if (!SqlAuthenticationCore.ValidInput(usuario, password))
            {
                SelnoliaMessageBox.Show(
                    _localizationService.T("Login.AccessDenied"),
                    _localizationService.T("Login.RequiredMessage"),
                    SelnoliaMessageType.Warning,
                    this);
                return;
            }

            _signingIn = true;
            BtnIngresar.IsEnabled = false;
            TxtPassword.Clear();
            try
            {
                var workspace = await _signInWorkflow.AuthenticateAsync(
                    this,
                    usuario,
                    password,
                    _localizationService,
                    status => { if (!_closed) TxtEstado.Text = status; },
                    () => _closed);
                password = string.Empty;
                GuardarUsuarioRecordado(usuario);
                Application.Current.MainWindow = workspace;
                workspace.Show();
                Close();
            }
            catch (UnauthorizedAccessException ex)
            {
                _signInWorkflow.ClearSession();
                if (_closed) return;
                TxtEstado.Text = "";
                SelnoliaMessageBox.Show(_localizationService.T("Login.AccessDenied"), ex.Message, SelnoliaMessageType.Warning, this);
                TxtPassword.Focus();
            }
            catch (OperationCanceledException)
            {
                _signInWorkflow.ClearSession();
            }
            catch (Exception ex) when (ex is SqlException or InvalidOperationException or IOException or
                System.Security.Cryptography.CryptographicException or ArgumentException)
            {
                _signInWorkflow.ClearSession();
                if (_closed) return;
                TxtEstado.Text = "";
                _signInWorkflow.ReportFailure(this, ex);
            }
            finally
            {
                _signingIn = false;
                if (!_closed) BtnIngresar.IsEnabled = true;
            }
        }

        private void BtnRecuperarAcceso_Click(object sender, RoutedEventArgs e)
        {
            if (_signingIn) return;
            new AccessRecoveryWindow { Owner = this }.ShowDialog();
        }
    }
}
