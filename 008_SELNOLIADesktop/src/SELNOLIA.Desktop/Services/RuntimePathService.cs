/*
 * Builds every runtime folder path under the machine-wide application data folder, and makes sure
 * those folders exist and accept writes. Each path is computed on every read from ProgramDataRoot,
 * so all of them share one root. EnsureEnvironment creates and probes the whole list and writes a
 * readme marker once. Each single Ensure method does the same for one folder and returns its path.
 */
using System.IO;

namespace SELNOLIA.Desktop.Services;

public static class RuntimePathService
{
    public const string CompanyFolder = "RENTATRO";
    public const string ProductFolder = "SELNOLIA Enterprise";

    /// <summary>
    /// CommonApplicationData is shared by all users of the machine. The company and product folder
    /// names are appended beneath it.
    /// </summary>
    public static string ProgramDataRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            CompanyFolder,
            ProductFolder);

    public static string ConfigDirectory => Path.Combine(ProgramDataRoot, "Config");
    public static string LogsDirectory => Path.Combine(ProgramDataRoot, "Logs");
    public static string BackupsDirectory => Path.Combine(ProgramDataRoot, "Backups");
    public static string ReportsDirectory => Path.Combine(ProgramDataRoot, "Reports");
    public static string FiscalDirectory => Path.Combine(ProgramDataRoot, "Fiscal");
    public static string FiscalUnsignedDirectory => Path.Combine(FiscalDirectory, "Unsigned");
    public static string FiscalSignedDirectory => Path.Combine(FiscalDirectory, "Signed");
    public static string FiscalResponsesDirectory => Path.Combine(FiscalDirectory, "Responses");
    public static string TempDirectory => Path.Combine(ProgramDataRoot, "Temp");
    public static string SupportDirectory => Path.Combine(ProgramDataRoot, "Support");
    public static string ProductImagesDirectory => Path.Combine(ProgramDataRoot, "ProductImages");
    public static string UpdatesDirectory => Path.Combine(ProgramDataRoot, "Updates");

    /// <summary>
    /// A new array is built on each read. The root comes first and each fiscal subfolder follows
    /// its parent, although CreateDirectory would create missing parents anyway.
    /// </summary>
    public static IReadOnlyList<string> RequiredDirectories => new[]
    {
        ProgramDataRoot,
        ConfigDirectory,
        LogsDirectory,
        BackupsDirectory,
        ReportsDirectory,
        FiscalDirectory,
        FiscalUnsignedDirectory,
        FiscalSignedDirectory,
        FiscalResponsesDirectory,
        TempDirectory,
        SupportDirectory,
        ProductImagesDirectory,
        UpdatesDirectory
    };

    public static string EnsureReportsDirectory()
    {
        Directory.CreateDirectory(ReportsDirectory);
        EnsureWritable(ReportsDirectory);
        return ReportsDirectory;
    }

    public static string EnsureLogsDirectory()
    {
        Directory.CreateDirectory(LogsDirectory);
        EnsureWritable(LogsDirectory);
        return LogsDirectory;
    }

    public static string EnsureBackupsDirectory()
    {
        Directory.CreateDirectory(BackupsDirectory);
        EnsureWritable(BackupsDirectory);
        return BackupsDirectory;
    }

    public static string EnsureSupportDirectory()
    {
        Directory.CreateDirectory(SupportDirectory);
        EnsureWritable(SupportDirectory);
        return SupportDirectory;
    }

    public static string EnsureUpdatesDirectory()
    {
        Directory.CreateDirectory(UpdatesDirectory);
        EnsureWritable(UpdatesDirectory);
        return UpdatesDirectory;
    }

    public static void EnsureEnvironment()
    {
        foreach (var directory in RequiredDirectories)
        {
            Directory.CreateDirectory(directory);
            EnsureWritable(directory);
        }

        var marker = Path.Combine(ProgramDataRoot, "README_SELNOLIA_RUNTIME.txt");
        // The marker is written only when it is absent. The timestamp inside it records the first
        // run and is never refreshed.
        if (!File.Exists(marker))
        {
            File.WriteAllText(marker,
                "SELNOLIA Enterprise - Carpeta operativa\n" +
                "No borre esta carpeta. Contiene configuración, logs, respaldos, reportes y archivos fiscales del sistema.\n" +
                $"Generado: {DateTimeOffset.Now:O}\n");
        }
    }

    /// <summary>
    /// Proves write access by creating and then deleting a file with a GUID name, so probes running
    /// at the same time never collide. It returns true or throws, for example
    /// UnauthorizedAccessException when this account cannot write to the folder.
    /// </summary>
    public static bool EnsureWritable(string directory)
    {
        Directory.CreateDirectory(directory);
        var probe = Path.Combine(directory, $".selnolia-write-test-{Guid.NewGuid():N}.tmp");
        File.WriteAllText(probe, DateTimeOffset.Now.ToString("O"));
        File.Delete(probe);
        return true;
    }

    public static string Describe()
    {
        // Produces one line per folder, each prefixed with "- ", in the order of
        // RequiredDirectories.
        return string.Join(Environment.NewLine, RequiredDirectories.Select(x => "- " + x));
    }
}
