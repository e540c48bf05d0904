/*
 * Login screen state that shows SQL Server and license status text. The constructor creates its
 * own database and license services and wires VerificarSistemaCommand to the same check. It then
 * runs the check once, so the placeholder texts are replaced as soon as the object is built. The
 * command repeats the check on demand.
 */
using System.Windows.Input;
using SELNOLIA.Desktop.Commands;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        private string _usuario = string.Empty;
        /// <summary>
        /// Placeholder text that is visible only until the check run by the constructor overwrites
        /// it.
        /// </summary>
        private string _estadoSql = "Verificando SQL Server...";
        private string _estadoLicencia = "Verificando licencia...";
        private string _versionSistema = "Versión 1.0.0";

        private readonly DatabaseService _databaseService;
        private readonly LicenseService _licenseService;

        public string Usuario
        {
            get => _usuario;
            set => SetProperty(ref _usuario, value);
        }

        public string EstadoSql
        {
            get => _estadoSql;
            set => SetProperty(ref _estadoSql, value);
        }

        public string EstadoLicencia
        {
            get => _estadoLicencia;
            set => SetProperty(ref _estadoLicencia, value);
        }

        public string VersionSistema
        {
            get => _versionSistema;
            set => SetProperty(ref _versionSistema, value);
        }

        public ICommand VerificarSistemaCommand { get; }

        public LoginViewModel()
        {
            _databaseService = new DatabaseService();
            _licenseService = new LicenseService();

            VerificarSistemaCommand = new RelayCommand(_ => VerificarSistema());

            VerificarSistema();
        }

        /// <summary>
        /// Both service calls run synchronously on the calling thread. Each result goes through
        /// SetProperty, so bound labels refresh when the text changes.
        /// </summary>
        private void VerificarSistema()
        {
            EstadoSql = _databaseService.ObtenerEstadoConexion();
            EstadoLicencia = _licenseService.ObtenerEstadoLicencia();
            VersionSistema = "Versión 1.0.0";
        }
    }
}
