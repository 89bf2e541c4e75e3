using System.IO.Compression;
using NugetUpdate;

// The runs share the program's static logger, so they must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NugetUpdate.Tests;

/// <summary>
/// A temporary solution (.sln, one net10.0 project, no Directory.Packages.props yet) beside a
/// local feed: a folder of .nupkg files named in its own nuget.config.
/// </summary>
internal sealed class Sandbox
{
    public string Root { get; } = Directory.CreateTempSubdirectory("nuget-update-").FullName;

    public string Feed => Path.Combine(Root, "feed");

    public string Config => Path.Combine(Root, "nuget.config");

    public Sandbox()
    {
        Directory.CreateDirectory(Feed);
        Write("nuget.config", $"<configuration><packageSources><clear /><add key=\"local\" value=\"{Feed}\" /></packageSources></configuration>");
        Write("App.sln", "Microsoft Visual Studio Solution File, Format Version 12.00\nGlobal\nEndGlobal\n");
        Write("app/App.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
    }

    /// <summary>Writes Directory.Packages.props with one PackageVersion line per "Id=Version".</summary>
    public void Pins(params string[] pins) =>
        Write("Directory.Packages.props", "<Project>\n  <ItemGroup>\n" + string.Concat(pins.Select(pin => $"    <PackageVersion Include=\"{pin.Split('=')[0]}\" Version=\"{pin.Split('=')[1]}\" />\n")) + "  </ItemGroup>\n</Project>\n");

    /// <summary>Adds a package to the feed: one .nupkg per version, holding just its nuspec.</summary>
    public void Package(string id, string versions, string? repository = null, string dependencies = "")
    {
        foreach (var version in versions.Split(' '))
        {
            using var zip = ZipFile.Open(Path.Combine(Feed, $"{id}.{version}.nupkg"), ZipArchiveMode.Create);
            using var writer = new StreamWriter(zip.CreateEntry($"{id}.nuspec").Open());
            writer.Write($"<package><metadata><id>{id}</id><version>{version}</version><authors>a</authors><description>d</description>"
                + (repository is null ? "" : $"<repository type=\"git\" url=\"{repository}\" />")
                + $"<dependencies>{dependencies}</dependencies></metadata></package>");
        }
    }

    /// <summary>A nuspec dependency on <paramref name="id"/> in <paramref name="range"/>, for <see cref="Package"/>.</summary>
    public static string Requires(string id, string range) => $"<dependency id=\"{id}\" version=\"{range}\" />";

    public void Write(string path, string text)
    {
        var full_path = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full_path)!);
        File.WriteAllText(full_path, text);
    }

    public string Read(string path) => File.ReadAllText(Path.Combine(Root, path));

    /// <summary>The pinned version of an id in Directory.Packages.props, or null.</summary>
    public string? Pin(string id) =>
        System.Xml.Linq.XDocument.Parse(Read("Directory.Packages.props")).Descendants("PackageVersion")
            .Where(element => (string?)element.Attribute("Include") == id).Select(element => (string?)element.Attribute("Version")).SingleOrDefault();

    /// <summary>Runs the tool's entry point on the solution folder with this sandbox's nuget.config.</summary>
    public int Run(params string[] options) => Execute([Root, "--config-file", Config, .. options]);

    /// <summary>Runs the tool's entry point with exactly these arguments and returns its exit code.</summary>
    public static int Execute(params string[] args) =>
        (int)typeof(NugetPackageUpdater).Assembly.EntryPoint!.Invoke(null, [args])!;
}
