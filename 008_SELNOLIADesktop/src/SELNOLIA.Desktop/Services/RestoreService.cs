using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services
{
    /// <summary>
    /// Compatibilidad de UI.
    /// La implementación vigente centraliza la restauración en BackupService.
    /// </summary>
    public class RestoreService
    {
        private readonly BackupService _backupService = new();

        public bool RestaurarBackup(string rutaBackup, string passwordAdministrador)
        {
            return _backupService.RestaurarBackup(rutaBackup, passwordAdministrador);
        }
    }
}
