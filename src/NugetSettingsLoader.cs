/*
 * Builds NuGet settings: the default settings chain rooted at the solution directory when no
 * config path is given, otherwise only the named config file.
 */
using NuGet.Configuration;

namespace NugetUpdate;

public static class NugetSettingsLoader
{
    public static ISettings Load(string solution_directory, string? config_file_path)
    {
        if (string.IsNullOrWhiteSpace(config_file_path))
            return Settings.LoadDefaultSettings(solution_directory, null, new XPlatMachineWideSetting());

        // A relative path resolves against the current directory, not the solution directory.
        var full_path = Path.GetFullPath(config_file_path);
        if (!File.Exists(full_path))
            throw new FileNotFoundException($"NuGet config file '{full_path}' does not exist.", full_path);

        var directory = Path.GetDirectoryName(full_path) ?? solution_directory;
        return Settings.LoadSpecificSettings(directory, Path.GetFileName(full_path));
    }
}
