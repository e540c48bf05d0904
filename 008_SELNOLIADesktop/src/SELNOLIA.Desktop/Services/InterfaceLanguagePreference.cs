/*
 * Keeps the interface language, "es" or "en", in interface-language.txt inside a given directory.
 * Loading is tolerant: a missing, unreadable, longer than 16 bytes or unsupported file leaves
 * SelectedLanguage null. Save is atomic.
 */
using System;
using System.IO;
using System.Text;

namespace SELNOLIA.Desktop.Services;

public sealed class InterfaceLanguagePreference
{
    private readonly string _path;
    public string? SelectedLanguage { get; private set; }

    public InterfaceLanguagePreference(string directory)
    {
        _path = Path.Combine(directory, "interface-language.txt");
        try
        {
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // FileNotFoundException is an IOException, so a missing file falls into the empty
            // catch below.
            if (stream.Length <= 16)
            {
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var language = reader.ReadToEnd().Trim();
                if (IsSupported(language)) SelectedLanguage = language;
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public static bool IsSupported(string language) => language is "es" or "en";

    public void Save(string language)
    {
        if (!IsSupported(language)) throw new ArgumentException("Unsupported interface language.", nameof(language));
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The language is written to a uniquely named temporary file and flushed to disk, then
        // moved over the target. The finally block removes the temporary file if the move did not
        // happen. SelectedLanguage changes only after the move succeeds.
        var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = Encoding.UTF8.GetBytes(language);
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(temporaryPath, _path, true);
            SelectedLanguage = language;
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
