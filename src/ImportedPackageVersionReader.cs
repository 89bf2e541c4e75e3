using System.Xml;
using System.Xml.Linq;

namespace NugetUpdate;

/// <summary>
/// Reads central package version pins from the local MSBuild imports of the root project.
/// </summary>
public static class ImportedPackageVersionReader
{
    private const string ThisFileDirectoryProperty = "$(MSBuildThisFileDirectory)";

    /// <summary>
    /// Loads <c>PackageVersion</c> items from the import files reachable from the supplied root files.
    /// Already loaded import paths are skipped before using the file system to prevent import cycles.
    /// Missing or malformed imports are skipped so a single broken shared config cannot prevent normal
    /// update discovery.
    /// </summary>
    /// <param name="root_files">Root project/import files to inspect first.</param>
    /// <returns>All readable package version pins, including duplicates from separate files.</returns>
    public static IReadOnlyList<ImportedPackageVersion> Read(IReadOnlyList<string> root_files)
    {
        // Paths are normalised to full form so the same file reached by different relative
        // spellings counts once; comparison ignores case.
        HashSet<string> roots = new(root_files.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        // Roots start out as processed, so an import pointing back at a root file is never queued
        // a second time.
        HashSet<string> processed_files = new(roots, StringComparer.OrdinalIgnoreCase);
        // Roots that do not exist are dropped here; imports are filtered the same way in
        // ReadImports.
        Queue<string> files_to_process = new(roots.Where(File.Exists));
        var packages = new List<ImportedPackageVersion>();

        while (files_to_process.Count > 0)
        {
            var file = files_to_process.Dequeue();
            var document = TryLoad(file);
            if (document is null) continue;

            // Pins declared directly in a root file are not returned; only pins from imported
            // files are collected.
            if (!roots.Contains(file)) packages.AddRange(ReadPackageVersions(document, file));

            // A file already queued or read is skipped, which ends import cycles and repeated
            // imports.
            foreach (var import in ReadImports(document, file))
                if (processed_files.Add(import)) files_to_process.Enqueue(import);
        }

        return packages;
    }

    private static IEnumerable<ImportedPackageVersion> ReadPackageVersions(XDocument document, string file) =>
        document.Descendants()
            .Where(static element => element.Name.LocalName == "PackageVersion")
            .Select(static element => new
            {
                Id = (string?)element.Attribute("Include"),
                Version = (string?)element.Attribute("Version")
            })
            .Where(static pin => !string.IsNullOrWhiteSpace(pin.Id) && !string.IsNullOrWhiteSpace(pin.Version))
            .Select(pin => new ImportedPackageVersion(pin.Id!, pin.Version!, file));

    private static IEnumerable<string> ReadImports(XDocument document, string file) =>
        document.Descendants()
            .Where(static element => element.Name.LocalName == "Import")
            .Select(element => ResolveImportPath(file, (string?)element.Attribute("Project")))
            .OfType<string>()
            .Where(File.Exists);

    private static string? ResolveImportPath(string importing_file, string? project)
    {
        if (string.IsNullOrWhiteSpace(project)) return null;

        // The trailing separator matters: MSBuildThisFileDirectory always ends with one, so
        // "$(MSBuildThisFileDirectory)Shared.props" expands to a valid path.
        var directory = Path.GetDirectoryName(importing_file)! + Path.DirectorySeparatorChar;
        var expanded = project.Replace(ThisFileDirectoryProperty, directory, StringComparison.OrdinalIgnoreCase);

        // Globs and unrelated MSBuild properties point to multiple or absent files at design time.
        if (expanded.Contains("$(", StringComparison.Ordinal) ||
            expanded.Contains('*') ||
            expanded.Contains('?')) return null;

        // Backslashes are rewritten so Windows-style import paths also resolve on other platforms.
        expanded = expanded.Replace('\\', Path.DirectorySeparatorChar);
        // Relative imports resolve against the importing file's directory, not the working
        // directory.
        return Path.GetFullPath(Path.IsPathRooted(expanded) ? expanded : Path.Combine(directory, expanded));
    }

    private static XDocument? TryLoad(string file)
    {
        try
        {
            // Only XmlException is caught; I/O errors such as a file deleted after the existence
            // check still propagate.
            return XDocument.Load(file);
        }
        catch (XmlException)
        {
            // Malformed imports do not contribute central package pins.
            return null;
        }
    }
}
