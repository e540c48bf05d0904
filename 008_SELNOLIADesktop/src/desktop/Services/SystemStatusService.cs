/*
 * Joins the SQL status from DatabaseService, the license status from LicenseService and a fixed
 * version label into one status line.
 */
namespace SELNOLIA.Desktop.Services
{
    public class SystemStatusService
    {
        private readonly DatabaseService _databaseService;
        private readonly LicenseService _licenseService;

        public SystemStatusService()
        {
            _databaseService = new DatabaseService();
            _licenseService = new LicenseService();
        }

        public string ObtenerEstadoSql()
        {
            return _databaseService.ObtenerEstadoConexion();
        }

        public string ObtenerEstadoLicencia()
        {
            return _licenseService.ObtenerEstadoLicencia();
        }

        /// <summary>
        /// Fixed text, not read from assembly metadata.
        /// </summary>
        public string ObtenerVersionSistema()
        {
            return "Versión 1.0.0";
        }

        public string ObtenerEstadoGeneral()
        {
            // Calls each getter again, so both checks run anew; the result has the form "<sql> |
            // <licencia> | Versión 1.0.0".
            return $"{ObtenerEstadoSql()} | {ObtenerEstadoLicencia()} | {ObtenerVersionSistema()}";
        }
    }
}
