/*
 * Checks the rules the jobs rest on: the pin text written back for a target version, how the
 * dependency check moves a dependency, how imports in the props are followed, and how an .sln's
 * existing Solution Items folder is reused. FormatPinnedVersion and
 * ImportedPackageVersionReader.Read are called directly; the other tests go through a Sandbox and
 * the entry point.
 */
namespace NugetUpdate.Tests;

/// <summary>The rules and branches that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// A plain or empty pin becomes the bare target. A range keeps its brackets, spacing and upper
    /// bound, and only the lower bound is replaced. In the last row, 1.0.0 equals the 1.0 lower
    /// bound as a version, so the pin text stays as written.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "1.2.0", "1.2.0")]
    [InlineData("", "1.2.0", "1.2.0")]
    [InlineData("[1.0.0, 2.0.0)", "1.2.0", "[1.2.0, 2.0.0)")]
    [InlineData("[1.0.0,)", "1.2.0", "[1.2.0,)")]
    [InlineData("[1.0.0, 2.0.0]", "1.2.0", "[1.2.0, 2.0.0]")]
    [InlineData("[1.0, 2.0)", "1.0.0", "[1.0, 2.0)")]
    public void FormatPinnedVersion_keeps_the_shape_of_a_range_pin(string current_pin, string target, string expected)
    {
        Assert.Equal(expected, NugetPackageUpdater.FormatPinnedVersion(current_pin, target));
    }

    /// <summary>Alpha 1.0.0 stays put and requires Beta in a range; Beta is pinned at 1.0.0.</summary>
    [Theory]
    [InlineData("1.0.0 1.5.0-beta 1.6.0-beta 2.0.0", "[1.5.0-beta, )", "1.6.0-beta")] // raised to the newest in its major
    [InlineData("1.0.0 2.1.0 2.3.0 3.0.0", "[2.0.0, )", "2.3.0")] // raised within the lowest major that has one
    [InlineData("1.0.0 1.1.0 1.2.0 1.3.0 1.4.0", "[1.0.0, 1.3.0)", "1.2.0")] // moved, lowered to what the range accepts
    [InlineData("1.0.0 1.1.0 1.2.0 1.3.0 1.4.0", "[1.0.0, 1.1.0)", "1.0.0")] // moved, put back on its pin
    [InlineData("1.0.0 1.1.0 1.2.0 1.3.0 1.4.0", "[2.0.0, )", "1.4.0")] // no side can fix it: left as selected
    public void Dependency_check_raises_lowers_or_resets_a_dependency(string beta_versions, string requirement, string expected)
    {
        var sandbox = new Sandbox();
        sandbox.Package("Alpha", "1.0.0", dependencies: Sandbox.Requires("Beta", requirement));
        sandbox.Package("Beta", beta_versions);
        sandbox.Pins("Alpha=1.0.0", "Beta=1.0.0");

        // Exit code 0 is expected in every row, including the one no side can fix, so an unmet
        // requirement does not fail the run.
        Assert.Equal(0, sandbox.Run());

        Assert.Equal("1.0.0", sandbox.Pin("Alpha"));
        Assert.Equal(expected, sandbox.Pin("Beta"));
    }

    [Fact]
    public void Imported_pins_follow_this_file_directory_and_relative_imports_stop_at_a_cycle_and_skip_a_malformed_file()
    {
        var sandbox = new Sandbox();
        // $(MSBuildThisFileDirectory) leads from the root props to build/A.props. A.props imports
        // B.props, which imports A.props back, then Bad.props, whose XML is unclosed, then the
        // root props again. Only A and B are expected, each once: both cycles are cut, Bad.props
        // is skipped without failing the read, and Root, which sits in the starting file, is not
        // reported as imported.
        sandbox.Write("Directory.Packages.props", "<Project><Import Project=\"$(MSBuildThisFileDirectory)build/A.props\" /><ItemGroup><PackageVersion Include=\"Root\" Version=\"1.0.0\" /></ItemGroup></Project>");
        sandbox.Write("build/A.props", "<Project><Import Project=\"B.props\" /><Import Project=\"Bad.props\" /><Import Project=\"../Directory.Packages.props\" /><ItemGroup><PackageVersion Include=\"A\" Version=\"1.0.0\" /></ItemGroup></Project>");
        sandbox.Write("build/B.props", "<Project><Import Project=\"A.props\" /><ItemGroup><PackageVersion Include=\"B\" Version=\"2.0.0\" /></ItemGroup></Project>");
        sandbox.Write("build/Bad.props", "<Project><ItemGroup><PackageVersion Include=\"Bad\" Version=\"1.0.0\" />");

        var pins = ImportedPackageVersionReader.Read([Path.Combine(sandbox.Root, "Directory.Packages.props")]);

        // Assert.Equal compares the sequences in order, so A's pin must be listed before B's.
        Assert.Equal(["A 1.0.0 A.props", "B 2.0.0 B.props"], pins.Select(pin => $"{pin.Id} {pin.Version} {Path.GetFileName(pin.SourceFile)}"));
    }

    [Fact]
    public void Sln_with_a_solution_items_folder_gets_the_props_added_to_it_once()
    {
        var sandbox = new Sandbox();
        sandbox.Pins();
        // The solution already has a Solution Items folder listing README.md. The props must go
        // into that folder's ProjectSection rather than into a new folder.
        sandbox.Write("App.sln", string.Join('\n',
            "Microsoft Visual Studio Solution File, Format Version 12.00",
            "Project(\"{2150E333-8FDC-42A3-9474-1A3956D46DE8}\") = \"Solution Items\", \"Solution Items\", \"{2B9C7F0E-6F1A-4C9B-9D2E-3A7E5C1B8D40}\"",
            "\tProjectSection(SolutionItems) = preProject",
            "\t\tREADME.md = README.md",
            "\tEndProjectSection",
            "EndProject",
            "Global",
            "EndGlobal"));

        // The run is repeated so that the Single checks below fail if the second run adds the
        // entry again.
        sandbox.Run();
        sandbox.Run();

        var lines = File.ReadAllLines(Path.Combine(sandbox.Root, "App.sln"));
        // Index 3 is the first line inside the ProjectSection, where README.md was, so the entry
        // is expected at the top of the section with README.md pushed down.
        Assert.Equal("Directory.Packages.props = Directory.Packages.props", lines[3].Trim());
        Assert.Single(lines, line => line.Contains("Directory.Packages.props"));
        // A single Project( line shows the existing folder was reused and no second one was added.
        Assert.Single(lines, line => line.StartsWith("Project("));
    }
}
