/*
 * Parses the command line for a NuGet package update tool, builds a generic host with Serilog
 * console logging, and runs NugetPackageUpdater once against the chosen directory. The parsed
 * flags are bundled into VersionSelectionOptions and passed with the split filter list, the config
 * file path and the dedup flag in a single UpdateAllPackagesAsync call. A bootstrap logger is
 * assigned before the host is built, so the catch block can log failures from host setup as well
 * as from the update. The exit code is 0 on success and 1 for a missing directory or any
 * exception.
 */
using Microsoft.Extensions.DependencyInjection;
using NugetUpdate;
using Serilog;
using System.CommandLine;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // The default factory makes a bare invocation target the current working directory; the
        // fallback in the action covers a null value as well.
        var directoryArgument = new Argument<string>("directory")
        {
            Description = "The directory to update packages in",
            DefaultValueFactory = _ => Directory.GetCurrentDirectory()
        };

        var majorOption = new Option<bool>("--allow-major")
        {
            Description = "Enable major version updates"
        };

        // Nullable, so an absent option yields null and filterPatterns stays null rather than
        // becoming an empty array.
        var filterOption = new Option<string?>("--filter")
        {
            Description = "Comma-separated glob patterns to filter packages (e.g. \"Microsoft*,Serilog*\")"
        };

        var configFileOption = new Option<string?>("--config-file")
        {
            Description = "Load exactly this NuGet config file instead of the nuget.config hierarchy and the user-level config"
        };

        var groupByRepositoryOption = new Option<bool>("--group-by-repository")
        {
            Description = "Move packages that share a nuspec repository url together to one version available for all of them"
        };

        var allowDowngradeOption = new Option<bool>("--allow-downgrade")
        {
            Description = "Accept a target version below the current pin (e.g. to align a repository group whose member was bumped ahead)"
        };

        var dedupOption = new Option<bool>("--dedup")
        {
            Description = "Remove duplicate PackageVersion entries from Directory.Packages.props (keeping the highest version) instead of updating"
        };

        var skipDependencyCheckOption = new Option<bool>("--skip-dependency-check")
        {
            Description = "Do not align the selected versions with the nuspec dependencies of the pinned packages"
        };

        var rootCommand = new RootCommand("Updates NuGet packages in a solution to their latest versions")
        {
            directoryArgument,
            majorOption,
            filterOption,
            configFileOption,
            groupByRepositoryOption,
            allowDowngradeOption,
            dedupOption,
            skipDependencyCheckOption
        };

        rootCommand.SetAction(async (result, cancellationToken) =>
        {
            var dir = result.GetValue(directoryArgument) ?? Directory.GetCurrentDirectory();
            var allowMajor = result.GetValue(majorOption);
            var filter = result.GetValue(filterOption);
            var configFile = result.GetValue(configFileOption);
            var groupByRepository = result.GetValue(groupByRepositoryOption);
            var allowDowngrade = result.GetValue(allowDowngradeOption);
            var dedup = result.GetValue(dedupOption);
            var skipDependencyCheck = result.GetValue(skipDependencyCheckOption);
            // Example: "Microsoft*, ,Serilog* " gives ["Microsoft*", "Serilog*"], because entries
            // are trimmed first and the blank one is then dropped as empty.
            var filterPatterns = filter?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The arguments are positional, so their order must match the constructor's parameter
            // order.
            var selectionOptions = new VersionSelectionOptions(allowMajor, groupByRepository, allowDowngrade, skipDependencyCheck);

            // Messages below Information are not shown on the console, and the output template
            // matches the host's sink. This logger stays in place until the host's Serilog
            // registration takes over.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Information)
                .Enrich.FromLogContext()
                .WriteTo.Console(restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}", theme: Serilog.Sinks.SystemConsole.Themes.AnsiConsoleTheme.Code)
                .CreateBootstrapLogger();
            try
            {
                // An empty array is passed so the tool's own arguments are not read as host
                // configuration.
                var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(Array.Empty<string>());
                // ReadFrom.Services pulls Serilog settings registered in the container into the
                // host logger.
                builder.Services.AddSerilog((services, lc) => lc
                    .ReadFrom.Services(services)
                    .WriteTo.Console(restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}", theme: Serilog.Sinks.SystemConsole.Themes.AnsiConsoleTheme.Code)
                    .Enrich.FromLogContext());
                builder.Services.AddSingleton<NugetPackageUpdater>();
                builder.Services.AddSingleton<NugetLogger>();
                var host = builder.Build();
                // The host is built before this check, so a missing directory still pays for host
                // setup, then exits with code 1.
                if (!Directory.Exists(dir))
                {
                    Console.WriteLine($"Directory '{dir}' does not exist.");
                    return 1;
                }
                // GetRequiredService throws if the type is not registered; the catch below turns
                // that into exit code 1.
                var updater = host.Services.GetRequiredService<NugetPackageUpdater>();
                // The token supplied by System.CommandLine is passed through, so cancellation
                // stops the update.
                await updater.UpdateAllPackagesAsync(dir, selectionOptions, filterPatterns, configFile, dedup, cancellationToken);
                return 0;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Application terminated unexpectedly");
                // Returning 1 here instead of rethrowing keeps the finally block's flush in effect
                // and hands the exit code to InvokeAsync.
                return 1;
            }
            finally
            {
                // The flush runs on every path, including the early return 1, so buffered events
                // such as the Fatal entry reach the console before exit.
                await Log.CloseAndFlushAsync();
            }
        });
        // InvokeAsync runs the action above and returns its exit code, or a non-zero one for a
        // parse error; cancellation (such as Ctrl+C) reaches the updater through the token.
        return await rootCommand.Parse(args).InvokeAsync();
    }
}
