/*
 * Checks a default update run and the exit codes, each through a fresh Sandbox and the entry
 * point.
 */
namespace NugetUpdate.Tests;

public class UpdateTests
{
    [Fact]
    public void Update_raises_pins_within_their_major_adds_unpinned_references_and_lists_the_props_in_the_solution()
    {
        var sandbox = new Sandbox();
        sandbox.Package("Alpha", "1.0.0 1.4.0 2.0.0");
        sandbox.Package("Beta", "3.1.0 3.2.0");
        // Unknown has no package in the feed and Broken's pin does not parse as a version; both
        // must stay as written without failing the run.
        sandbox.Pins("Alpha=1.0.0", "Unknown=1.0", "Broken=not-a-version");
        // Beta is referenced without a pin, so the run must add one at 3.2.0. Alpha stops at 1.4.0
        // because 2.0.0 is a new major.
        sandbox.Write("app/App.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup><ItemGroup><PackageReference Include=\"Alpha\" /><PackageReference Include=\"Beta\" /></ItemGroup></Project>");

        Assert.Equal(0, sandbox.Run());

        Assert.Equal("1.4.0", sandbox.Pin("Alpha"));
        Assert.Equal("3.2.0", sandbox.Pin("Beta"));
        Assert.Equal("1.0", sandbox.Pin("Unknown"));
        Assert.Equal("not-a-version", sandbox.Pin("Broken"));
        Assert.Contains("Directory.Packages.props = Directory.Packages.props", sandbox.Read("App.sln"));
    }

    [Fact]
    public void Exit_code_is_zero_for_a_good_run_and_non_zero_for_a_failed_run_a_missing_folder_or_a_parse_error()
    {
        var sandbox = new Sandbox();
        sandbox.Pins();

        Assert.Equal(0, sandbox.Run());
        Assert.Equal(1, Sandbox.Execute(sandbox.Root, "--config-file", Path.Combine(sandbox.Root, "missing.config")));
        Assert.Equal(1, Sandbox.Execute(Path.Combine(sandbox.Root, "no-such-folder")));
        // A second folder argument is expected to be a parse error. Only non-zero is asserted
        // here, unlike the exact 1 above.
        Assert.NotEqual(0, Sandbox.Execute(sandbox.Root, sandbox.Root));
    }
}
