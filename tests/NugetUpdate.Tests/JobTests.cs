/*
 * Exercises each command-line job end to end. Every test builds a fresh Sandbox, which is a
 * temporary solution with a local feed, adds .nupkg versions and Directory.Packages.props pins,
 * and runs the entry point. It then reads the pins, the props or the solution file back to check
 * the result. Sandbox.Run always passes the sandbox root and its own nuget.config, so tests that
 * need another folder or config file call Sandbox.Execute directly. The current directory is
 * process-wide, so a test that changes it restores it in a finally block.
 */
using System.Xml.Linq;

namespace NugetUpdate.Tests;

/// <summary>One test a job of the tool, each through the entry point on a temporary solution and a local feed.</summary>
public class JobTests
{
    [Fact]
    public void Run_from_a_subfolder_finds_the_solution_two_folders_up_and_writes_there()
    {
        var sandbox = new Sandbox();
        sandbox.Package("Alpha", "1.0.0 1.4.0");
        sandbox.Pins("Alpha=1.0.0");
        var current_directory = Directory.GetCurrentDirectory();
        // The tool starts in app/sub with "." as its folder, so the assertions below show it found
        // App.sln at the sandbox root, two levels up, and edited that solution and its props.
        Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(sandbox.Root, "app", "sub")).FullName);
        try
        {
            Assert.Equal(0, Sandbox.Execute(".", "--config-file", sandbox.Config));
        }
        finally
        {
            // Later tests resolve relative paths against this directory, so it must be put back
            // even when the run throws.
            Directory.SetCurrentDirectory(current_directory);
        }

        Assert.Equal("1.4.0", sandbox.Pin("Alpha"));
        Assert.Contains("Directory.Packages.props = Directory.Packages.props", sandbox.Read("App.sln"));
    }

    [Fact]
    public void Slnx_gets_the_props_in_a_solution_items_folder_once()
    {
        var sandbox = new Sandbox();
        sandbox.Pins();
        // With App.sln gone the slnx is the only solution, so the props entry has to land in it.
        File.Delete(Path.Combine(sandbox.Root, "App.sln"));
        sandbox.Write("App.slnx", "<Solution><Project Path=\"app/App.csproj\" /></Solution>");

        // The run is repeated to check it can be run again: the Assert.Single below fails if the
        // second run adds another File entry.
        Assert.Equal(0, sandbox.Run());
        Assert.Equal(0, sandbox.Run());

        var file = Assert.Single(XDocument.Parse(sandbox.Read("App.slnx")).Descendants("File"));
        Assert.Equal("Directory.Packages.props", (string?)file.Attribute("Path"));
        // The File element's parent must carry the Name /Solution Items/.
        Assert.Equal("/Solution Items/", (string?)file.Parent!.Attribute("Name"));
    }

    [Fact]
    public void Allow_major_takes_the_newer_major()
    {
        var sandbox = new Sandbox();
        sandbox.Package("Alpha", "1.0.0 1.4.0 2.0.0");
        sandbox.Pins("Alpha=1.0.0");

        // Without --allow-major the same feed stops at 1.4.0, as the subfolder test shows.
        sandbox.Run("--allow-major");

        Assert.Equal("2.0.0", sandbox.Pin("Alpha"));
    }

    [Fact]
    public void Filter_moves_only_matching_ids_and_the_others_still_count_in_the_dependency_check()
    {
        var sandbox = new Sandbox();
        sandbox.Package("Alpha", "1.0.0 1.1.0");
        // Alpha 1.2.0 needs Gamma 2.0.0 or later. Gamma matches neither filter pattern, so it
        // stays at 1.0.0, and that holds Alpha at 1.1.0 instead of 1.2.0.
        sandbox.Package("Alpha", "1.2.0", dependencies: Sandbox.Requires("Gamma", "[2.0.0, )"));
        sandbox.Package("Beta", "1.0.0 1.1.0");
        sandbox.Package("Gamma", "1.0.0 1.1.0 2.0.0");
        sandbox.Pins("Alpha=1.0.0", "Beta=1.0.0", "Gamma=1.0.0");

        // The test expects comma-separated patterns with spaces trimmed, case-insensitive matching
        // and * as a wildcard: "al*" hits Alpha and "BETA" hits Beta.
        sandbox.Run("--filter", "al*, BETA");

        Assert.Equal("1.1.0", sandbox.Pin("Alpha"));
        Assert.Equal("1.1.0", sandbox.Pin("Beta"));
        Assert.Equal("1.0.0", sandbox.Pin("Gamma"));
    }

    [Fact]
    public void Config_file_uses_only_its_own_feeds_not_the_solutions_nuget_config()
    {
        var sandbox = new Sandbox();
        sandbox.Package("Alpha", "1.0.0 1.4.0");
        var other_feed = Directory.CreateDirectory(Path.Combine(sandbox.Root, "other-feed")).FullName;
        sandbox.Package("Beta", "1.0.0");
        // Beta 1.0.0 now exists only in other-feed, and only the solution's nuget.config names
        // that feed.
        File.Move(Path.Combine(sandbox.Feed, "Beta.1.0.0.nupkg"), Path.Combine(other_feed, "Beta.1.0.0.nupkg"));
        sandbox.Pins("Alpha=1.0.0", "Beta=0.9.0");
        // This copy still names just the local feed, so passing it as --config-file must hide
        // other-feed from the run.
        sandbox.Write("only-local.config", sandbox.Read("nuget.config"));
        sandbox.Write("nuget.config", $"<configuration><packageSources><add key=\"local\" value=\"{sandbox.Feed}\" /><add key=\"other\" value=\"{other_feed}\" /></packageSources></configuration>");

        Assert.Equal(0, Sandbox.Execute(sandbox.Root, "--config-file", Path.Combine(sandbox.Root, "only-local.config")));

        Assert.Equal("1.4.0", sandbox.Pin("Alpha"));
        // Beta keeps its 0.9.0 pin because its only version sits in other-feed. Alpha still moves,
        // and the run still exits with 0.
        Assert.Equal("0.9.0", sandbox.Pin("Beta"));
    }

    /// <summary>
    /// The shared repository URL puts Alpha and Beta in one group. In the first row both have
    /// 1.1.0, so both move there even though Alpha also has 1.2.0. In the second row they share no
    /// version above 1.0.0 (Alpha has 1.1.0 and 1.2.0, Beta has 1.3.0), so neither moves alone.
    /// </summary>
    [Theory]
    [InlineData("1.0.0 1.1.0", "1.1.0")]
    [InlineData("1.0.0 1.3.0", "1.0.0")]
    public void Group_by_repository_moves_a_group_to_the_newest_version_all_members_have_or_leaves_it_untouched(string beta_versions, string expected)
    {
        var sandbox = new Sandbox();
        sandbox.Package("Alpha", "1.0.0 1.1.0 1.2.0", "https://example.com/shared.git");
        sandbox.Package("Beta", beta_versions, "https://example.com/shared.git");
        sandbox.Pins("Alpha=1.0.0", "Beta=1.0.0");

        sandbox.Run("--group-by-repository");

        Assert.Equal(expected, sandbox.Pin("Alpha"));
        Assert.Equal(expected, sandbox.Pin("Beta"));
    }

    [Fact]
    public void Allow_downgrade_aligns_a_group_whose_member_was_ahead()
    {
        var sandbox = new Sandbox();
        sandbox.Package("Alpha", "1.0.0 1.1.0", "https://example.com/shared.git");
        sandbox.Package("Beta", "1.0.0", "https://example.com/shared.git");
        // Alpha is pinned ahead of Beta's only version, so the newest version both have is 1.0.0;
        // --allow-downgrade lets Alpha come back down to it.
        sandbox.Pins("Alpha=1.1.0", "Beta=1.0.0");

        sandbox.Run("--group-by-repository", "--allow-downgrade");

        Assert.Equal("1.0.0", sandbox.Pin("Alpha"));
        Assert.Equal("1.0.0", sandbox.Pin("Beta"));
    }

    /// <summary>
    /// Alpha 1.2.0 needs Gamma 5.0.0 or later, which the feed lacks, and each Alpha.Ext version
    /// needs exactly the same Alpha version. By default Alpha is held at 1.1.0 and Alpha.Ext
    /// follows through its exact requirement. --skip-dependency-check lets both reach 1.2.0, and
    /// grouping by the shared repository gives the same 1.1.0 as the default.
    /// </summary>
    [Theory]
    [InlineData(new string[0], "1.1.0")]
    [InlineData(new[] { "--skip-dependency-check" }, "1.2.0")]
    [InlineData(new[] { "--group-by-repository" }, "1.1.0")]
    public void Dependency_check_holds_back_a_dependent_whose_newest_version_needs_what_cannot_be_had(string[] options, string expected)
    {
        var sandbox = new Sandbox();
        const string repository = "https://example.com/alpha.git";
        sandbox.Package("Alpha", "1.0.0 1.1.0", repository);
        sandbox.Package("Alpha", "1.2.0", repository, Sandbox.Requires("Gamma", "[5.0.0, )"));
        foreach (var version in new[] { "1.0.0", "1.1.0", "1.2.0" })
            sandbox.Package("Alpha.Ext", version, repository, Sandbox.Requires("Alpha", $"[{version}]"));
        sandbox.Package("Gamma", "1.0.0");
        sandbox.Pins("Alpha=1.0.0", "Alpha.Ext=1.0.0", "Gamma=1.0.0");

        sandbox.Run(options);

        Assert.Equal(expected, sandbox.Pin("Alpha"));
        Assert.Equal(expected, sandbox.Pin("Alpha.Ext"));
        Assert.Equal("1.0.0", sandbox.Pin("Gamma"));
    }

    [Fact]
    public void A_pin_in_an_imported_file_is_held_and_its_twin_in_the_props_is_left_untouched()
    {
        var sandbox = new Sandbox();
        sandbox.Package("Alpha", "1.0.0 1.1.0");
        sandbox.Package("Beta", "1.0.0 1.1.0");
        sandbox.Pins("Alpha=1.0.0", "Beta=1.0.0");
        // The Import lets the tool see Alpha's pin in Shared.props. That pin is expected to take
        // precedence, so Alpha's twin in the props stays at 1.0.0 while Beta, which only the props
        // pins, still moves.
        sandbox.Write("Directory.Packages.props", sandbox.Read("Directory.Packages.props").Replace("<Project>", "<Project>\n  <Import Project=\"Shared.props\" />"));
        const string shared = "<Project><ItemGroup><PackageVersion Include=\"Alpha\" Version=\"1.0.0\" /></ItemGroup></Project>";
        sandbox.Write("Shared.props", shared);

        sandbox.Run();

        Assert.Equal(shared, sandbox.Read("Shared.props"));
        Assert.Equal("1.0.0", sandbox.Pin("Alpha"));
        Assert.Equal("1.1.0", sandbox.Pin("Beta"));
    }

    /// <summary>
    /// The expected text comes from a props that holds only the kept version; the file is then
    /// rewritten with the duplicate, and after --dedup it must match that text exactly. The first
    /// row keeps the higher 1.2.0. In the second row, 1.0 and 1.0.0 are equal versions, so the
    /// first one, 1.0, stays. Beta must not move even though 1.1.0 is in the feed, and App.sln must
    /// gain no props entry.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "1.2.0", "1.2.0")]
    [InlineData("1.0", "1.0.0", "1.0")]
    public void Dedup_removes_the_lower_duplicate_keeping_the_first_on_a_tie_and_changes_nothing_else(string first, string second, string kept)
    {
        var sandbox = new Sandbox();
        sandbox.Package("Beta", "1.0.0 1.1.0");
        sandbox.Pins($"Alpha={kept}", "Beta=1.0.0");
        var expected = sandbox.Read("Directory.Packages.props");
        sandbox.Pins($"Alpha={first}", $"Alpha={second}", "Beta=1.0.0");

        Assert.Equal(0, sandbox.Run("--dedup"));

        Assert.Equal(expected, sandbox.Read("Directory.Packages.props"));
        Assert.DoesNotContain("Directory.Packages.props", sandbox.Read("App.sln"));
    }
}
