/*
 * Checks that four named assemblies exist in the application base directory and are not empty.
 * Both public checks reduce to this test, and DetectarManipulacion returns its negation.
 */
namespace SELNOLIA.Desktop.Services;

public class SecurityHardeningService
{
    private static readonly string[] ArchivosRequeridos =
    {
        "SELNOLIA.Desktop.dll",
        "SELNOLIA.Core.dll",
        "SELNOLIA.Data.dll",
        "SELNOLIA.Security.dll"
    };

    public bool ValidarIntegridad()
    {
        return ValidarArchivosSistema();
    }

    public bool DetectarManipulacion()
    {
        return !ValidarArchivosSistema();
    }

    public bool ValidarArchivosSistema()
    {
        var directorio = AppContext.BaseDirectory;

        return ArchivosRequeridos.All(nombre =>
        {
            var ruta = Path.Combine(directorio, nombre);

            // An empty file fails the check the same way a missing file does.
            return File.Exists(ruta) && new FileInfo(ruta).Length > 0;
        });
    }
}
