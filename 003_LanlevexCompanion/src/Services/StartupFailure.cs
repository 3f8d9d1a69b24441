using Lanlevex.Companion.Core;
using Lanlevex.Companion.Updates;

namespace Lanlevex.Companion.Services;

public static class StartupFailure
{
    /// <summary>
    /// Writes the error to a report in the companion's data folder, replacing the previous one. A
    /// failure to write is swallowed so it cannot hide the original error.
    /// </summary>
    public static void WriteReport(StartupStage stage, Exception error)
    {
        try
        {
            Directory.CreateDirectory(LocalStore.DefaultFolder);
            File.WriteAllText(Path.Combine(LocalStore.DefaultFolder, "errors.txt"),
                $"{DateTimeOffset.UtcNow:O} {stage}{Environment.NewLine}{error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception failure) when (Installation.Expected(failure))
        {
        }
    }
}
