/*
 * Updates the versions pinned in a solution's Directory.Packages.props and keeps that file listed
 * in the solution. UpdateAllPackagesAsync finds the solution directory, possibly by walking
 * upward. It then either only removes duplicate PackageVersion lines, or builds the candidate set:
 * pins from the props file, plus package references from projects, minus packages pinned in an
 * imported props file and minus packages rejected by the filter. Packages removed from the set
 * become fixed versions for the dependency check. The selected targets are reshaped to match each
 * current pin and written back line by line. The solution file is then edited so it lists the
 * props file.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using Microsoft.Extensions.Logging;
using NuGet.Versioning;

namespace NugetUpdate;

public class NugetPackageUpdater
{
	/// <summary>
	/// Matches a whole line holding one self-closing PackageVersion with Include before Version,
	/// and captures id and version. Entries split across lines, with extra attributes or with the
	/// attributes in the other order do not match, so duplicate detection and dedup ignore them.
	/// </summary>
	static readonly System.Text.RegularExpressions.Regex PackageVersionLineRegex = new(
		"^\\s*<PackageVersion\\s+Include=\"(?<id>[^\"]+)\"\\s+Version=\"(?<version>[^\"]+)\"\\s*/>\\s*$",
		System.Text.RegularExpressions.RegexOptions.Compiled);

	private ILogger<NugetPackageUpdater> logger;
	/// <summary>
	/// Creates the typed loggers for the feed and the version selector built during each update
	/// run.
	/// </summary>
	private ILoggerFactory logger_factory;
	private NugetLogger nuget_logger;

	public NugetPackageUpdater(
		ILogger<NugetPackageUpdater> logger, 
		ILoggerFactory logger_factory,
		NugetLogger nuget_logger)
	{
		this.logger = logger;
		this.logger_factory = logger_factory;
		this.nuget_logger = nuget_logger;
	}

	public async Task UpdateAllPackagesAsync(
		string solution_directory,
		VersionSelectionOptions selection_options,
		string[] filter_patterns,
		string? config_file_path,
		bool dedup,
		CancellationToken stopping_token)
	{
		// Find solution files
		var solution_files = FindSolutionFiles(solution_directory);
		// No solution here, so ancestors are searched. The loop starts at the parent and checks at
		// most 10 ancestor directories.
		if (solution_files.Length == 0)
		{
			// Walk up the directory tree (max 10 levels) to find a solution file
			var parent = Path.GetDirectoryName(Path.GetFullPath(solution_directory));
			var max_levels = 10;
			var current_level = 0;

			while (!string.IsNullOrEmpty(parent) && current_level < max_levels)
			{
				solution_files = FindSolutionFiles(parent);
				if (solution_files.Length > 0)
				{
					solution_directory = parent;
					break;
				}
				parent = Path.GetDirectoryName(parent);
				current_level++;
			}

			// solution_directory is reassigned only on success, so the error names the directory
			// that was passed in.
			if (solution_files.Length == 0)
			{
				logger.LogError("No solution file found in directory {solution_directory}", solution_directory);
				return;
			}
		}

		logger.LogInformation("Solution directory: {solution_directory}", solution_directory);

		// Read Directory.Packages.props
		var packages_props_path = Path.Combine(solution_directory, "Directory.Packages.props");

		// Dedup mode rewrites the props file and returns without resolving or updating any
		// versions.
		if (dedup)
		{
			var removed_count = DeduplicatePackageVersions(packages_props_path);
			logger.LogInformation("Deduplication complete: removed {removed_count} duplicate PackageVersion line(s).", removed_count);
			return;
		}

		// Duplicates only produce a warning here; the update still runs on the file as it is.
		var duplicates = FindDuplicatePackageVersions(packages_props_path);
		if (duplicates.Count > 0)
		{
			WarnAboutDuplicatePackageVersions(duplicates);
		}

		// Find projects in the solution directory
		var csproj_files = FindFilesInSolution(solution_directory, "*.csproj");
		// OfType<string> drops any null names returned by Path.GetFileNameWithoutExtension.
		var project_names = csproj_files.Select(Path.GetFileNameWithoutExtension).OfType<string>().ToArray();

		logger.LogInformation("Found {project_count} projects in solution directory {solution_directory}", project_names.Length, solution_directory);

		// With no projects, the method returns before loading NuGet settings or touching any file.
		if (project_names.Length == 0)
		{
			return;
		}

		logger.LogInformation("Updating packages for projects: {project_names}", string.Join(", ", project_names));

		var buildPropsFiles = FindFilesInSolution(solution_directory, "Directory.Build.props");

		// The props file is read first, then every Directory.Build.props found. Grouping is
		// case-insensitive and keeps the last pin per id, so a Build.props pin overrides an
		// earlier pin for the same id.
		var held_pins = ImportedPackageVersionReader.Read([packages_props_path, .. buildPropsFiles])
			.GroupBy(o => o.Id, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(o => o.Key, o => o.Last(), StringComparer.OrdinalIgnoreCase);

		// Packages pinned in an imported file (e.g. Directory.Build.props) are not candidates: the pin in
		// Directory.Packages.props is ignored, the imported pin decides what gets built. Updating the
		// Directory.Packages.props entry would be misleading - the built version would not change.
		foreach (var held_pin in held_pins.Values.OrderBy(o => o.Id, StringComparer.OrdinalIgnoreCase))
		{
			logger.LogInformation("Package {package_id} {version} is pinned in {source_file}; held, not updated", held_pin.Id, held_pin.Version, Path.GetRelativePath(solution_directory, held_pin.SourceFile));
		}

		var existing_package_versions = ReadPackageVersions(solution_directory);
		// Pairs each props entry with its held pin so the warning can show both versions side by
		// side.
		var held_pin_conflicts = existing_package_versions
			.Where(o => held_pins.ContainsKey(o.Key))
			.Select(o => (package_id: o.Key, props_version: o.Value, held_pin: held_pins[o.Key]))
			.ToList();

		if (held_pin_conflicts.Count > 0)
		{
			WarnAboutPinsInSeveralFiles(solution_directory, held_pin_conflicts);
		}

		// Held ids are removed so the selector never proposes a new version for them.
		foreach (var package_id in held_pins.Keys)
		{
			existing_package_versions.Remove(package_id);
		}

		// Extract package names from csproj files
		var used_packages = new HashSet<string>((csproj_files.Concat(buildPropsFiles)).SelectMany(ReadPackageReferencesFromProjectFile), StringComparer.OrdinalIgnoreCase);
		// References without a props entry are added with an empty version, meaning there is no
		// current pin. Held ids are excluded so they stay out of the candidate set.
		foreach (var used_package in used_packages.Where(used_package => !existing_package_versions.ContainsKey(used_package) && !held_pins.ContainsKey(used_package)))
		{
			existing_package_versions.Add(used_package, string.Empty);
		}

		// Held pins keep the version their pin evaluates to.
		var fixed_package_versions = new Dictionary<string, FixedPackageVersion>(StringComparer.OrdinalIgnoreCase);

		foreach (var held_pin in held_pins.Values)
		{
			// Only pins that parse as a version or a range with a lower bound become fixed. A pin
			// such as a property reference is left out of the dependency context.
			if (TryParsePinnedVersion(held_pin.Version, out var version))
				fixed_package_versions[held_pin.Id] = new FixedPackageVersion(version, Path.GetRelativePath(solution_directory, held_pin.SourceFile));
		}

		// Apply filter patterns; packages not selected keep their current version.
		if (filter_patterns != null && filter_patterns.Length > 0)
		{
			// Ids are collected first and removed afterwards, because the dictionary cannot be
			// changed while its keys are being enumerated.
			var skipped_package_ids = new List<string>();

			foreach (var key in existing_package_versions.Keys.ToList())
			{
				// A package stays a candidate if any pattern matches. For example, "Microsoft.*"
				// keeps Microsoft.Extensions.Logging and drops Serilog.
				var matches_filter = filter_patterns.Any(pattern => MatchesGlob(key, pattern));
				if (!matches_filter)
				{
					skipped_package_ids.Add(key);
				}
			}

			foreach (var package_id in skipped_package_ids)
			{
				// A filtered-out package still constrains dependencies at its lowest pinned
				// version. An entry added from a reference has an empty version, so it does not
				// parse and is simply dropped.
				if (TryParsePinnedVersion(existing_package_versions[package_id], out var version))
					fixed_package_versions[package_id] = new FixedPackageVersion(version, "Directory.Packages.props, not selected by --filter");
				existing_package_versions.Remove(package_id);
			}

			logger.LogInformation("Filtered to {count} packages matching patterns: {patterns}", existing_package_versions.Count, string.Join(", ", filter_patterns));
		}

		var nuget_configuration = NugetSettingsLoader.Load(solution_directory, config_file_path);

		if (config_file_path != null)
			logger.LogInformation("Using NuGet config file {config_file_path} exclusively", Path.GetFullPath(config_file_path));

		// The feed is disposed when this method returns, after every lookup made through the
		// selector.
		using var feed = new SourceRepositoryNugetFeed(nuget_configuration, nuget_logger, logger_factory.CreateLogger<SourceRepositoryNugetFeed>());
		var version_selector = new NugetVersionSelector(feed, logger_factory.CreateLogger<NugetVersionSelector>());

		// Frameworks come from both projects and Build.props files, because either can declare
		// TargetFramework(s).
		var target_frameworks = ReadTargetFrameworks([.. csproj_files, .. buildPropsFiles]);

		if (!selection_options.SkipDependencyCheck)
		{
			logger.LogInformation("Dependency check against target frameworks: {frameworks}", target_frameworks.Count == 0 ? "(none found; all dependency groups count)" : string.Join(", ", target_frameworks.Select(o => o.GetShortFolderName())));
		}

		var dependency_context = new DependencyContext(fixed_package_versions, target_frameworks);

		var result = await version_selector.SelectAsync(existing_package_versions, selection_options, dependency_context, stopping_token);
		// Each target is formatted against the current pin, so a range pin keeps its range shape
		// rather than becoming an exact version.
		var target_versions = result
			.TargetVersions
			.ToDictionary(o => o.Key, o => FormatPinnedVersion(existing_package_versions.GetValueOrDefault(o.Key) ?? string.Empty, o.Value), StringComparer.OrdinalIgnoreCase);

		// Update Directory.Packages.props
		UpdatePackageVersions(solution_directory, target_versions);

		// Runs after the props file has been written, so the existence check inside finds a newly
		// created file.
		EnsureDirectoryPackagePropsIsInSolutionItems(solution_files);
	}


	/// <summary>
	/// Scans every PackageVersion element in document order. Entries without an Include or a
	/// Version attribute are skipped. A repeated id is overwritten, so the last entry wins.
	/// </summary>
	private Dictionary<string, string> ReadPackageVersions(string solution_directory)
	{
		var props_file = Path.Combine(solution_directory, "Directory.Packages.props");
		if (!File.Exists(props_file))
			return [];

		using var reader = XmlReader.Create(props_file);
		var versions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		while (reader.ReadToFollowing("PackageVersion"))
		{
			var id = reader.GetAttribute("Include");
			var version = reader.GetAttribute("Version");
			if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(version))
			{
				versions[id] = version;
			}
		}

		return versions;
	}

	/// <summary>
	/// Edits the file as text lines, so existing formatting and comments survive.
	/// </summary>
	private void UpdatePackageVersions(string solution_directory, Dictionary<string, string> package_versions)
	{
		var props_file = Path.Combine(solution_directory, "Directory.Packages.props");

		// Create file if it doesn't exist, or if it has no PackageVersion and no ItemGroup to add to
		var existing_text = File.Exists(props_file) ? File.ReadAllText(props_file) : null;
		// && binds tighter than ||, so the template is written when the file is missing, or when
		// it has neither a PackageVersion nor a closing ItemGroup. In that second case the
		// existing contents are replaced.
		if (existing_text is null || !existing_text.Contains("PackageVersion") && !existing_text.Contains("</ItemGroup>"))
			File.WriteAllText(props_file,
@"<Project>
  <PropertyGroup>
    <ManagePackageVersionsCentrally>true</ManagePackageVersionsCentrally>
    <CentralPackageTransitivePinningEnabled>true</CentralPackageTransitivePinningEnabled>
    <NoWarn>$(NoWarn);NU1507</NoWarn>
  </PropertyGroup>
  <ItemGroup>
  </ItemGroup>
</Project>");

		var lines = File.ReadAllLines(props_file).ToList();

		foreach (var (package_id, version) in package_versions)
		{
			// Find existing PackageVersion line
			var package_version_line_index = lines.FindLastIndex(o => o.IndexOf($"<PackageVersion Include=\"{package_id}\"", StringComparison.OrdinalIgnoreCase) >= 0);

			if (package_version_line_index >= 0)
			{
				// Leading spaces, but not tabs, are copied from the old line. The whole line is
				// replaced, so nothing else on it is carried over.
				var package_version_line = new string(' ', lines[package_version_line_index].TakeWhile(o => o == ' ').Count()) + $"<PackageVersion Include=\"{package_id}\" Version=\"{version}\" />";
				lines[package_version_line_index] = package_version_line;
			}
			else
			{
				// A new entry goes just before the last closing ItemGroup, indented two spaces
				// deeper. For example, "  </ItemGroup>" gives a 4-space entry. If there is no
				// ItemGroup, the package is not added.
				var item_group_index = lines.FindLastIndex(o => o.IndexOf("</ItemGroup>", StringComparison.OrdinalIgnoreCase) >= 0);
				if (item_group_index >= 0)
				{
					var package_version_line = new string(' ', lines[item_group_index].TakeWhile(o => o == ' ').Count() + 2) + $"<PackageVersion Include=\"{package_id}\" Version=\"{version}\" />";
					lines.Insert(item_group_index, package_version_line);
				}
			}
		}

		File.WriteAllLines(props_file, lines);
	}

	/// <summary>
	/// Returns each id that appears on more than one regex-matching line, in first-appearance
	/// order, with all its versions in file order. For example, Foo 1.0 and Foo 2.0 give (Foo,
	/// [1.0, 2.0]).
	/// </summary>
	private static IReadOnlyList<(string package_id, IReadOnlyList<string> versions)> FindDuplicatePackageVersions(string packages_props_path)
	{
		if (!File.Exists(packages_props_path))
			return [];

		var versions_by_id = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		var ordered_ids = new List<string>();

		foreach (var line in File.ReadAllLines(packages_props_path))
		{
			var match = PackageVersionLineRegex.Match(line);
			if (!match.Success)
				continue;

			var package_id = match.Groups["id"].Value;
			if (!versions_by_id.TryGetValue(package_id, out var versions))
			{
				versions_by_id[package_id] = versions = [];
				ordered_ids.Add(package_id);
			}

			versions.Add(match.Groups["version"].Value);
		}

		return [.. ordered_ids
			.Where(package_id => versions_by_id[package_id].Count > 1)
			.Select(package_id => (package_id, versions_by_id[package_id]))];
	}

	/// <summary>
	/// Returns the number of lines removed. It is 0 when the file is missing or has no duplicates,
	/// and in that case the file is not rewritten.
	/// </summary>
	private int DeduplicatePackageVersions(string packages_props_path)
	{
		if (!File.Exists(packages_props_path))
		{
			logger.LogWarning("Directory.Packages.props not found at {path}", packages_props_path);
			return 0;
		}

		var lines = File.ReadAllLines(packages_props_path).ToList();
		var indices_by_id = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

		for (var index = 0; index < lines.Count; index++)
		{
			var match = PackageVersionLineRegex.Match(lines[index]);
			if (!match.Success) continue;

			var id = match.Groups["id"].Value;
			if (!indices_by_id.TryGetValue(id, out var indices))
				indices_by_id[id] = indices = [];

			indices.Add(index);
		}

		var lines_to_remove = new HashSet<int>();

		foreach (var (id, indices) in indices_by_id)
		{
			if (indices.Count <= 1)
				continue;

			// The comparison is strictly greater, so on a tie the earlier line wins. For example,
			// 1.0.0, 2.0.0, 2.0.0 keeps the first 2.0.0 line.
			var keep_index = indices[0];
			foreach (var index in indices)
			{
				if (CompareVersions(GetVersionFromLine(lines[index]), GetVersionFromLine(lines[keep_index])) > 0)
					keep_index = index;
			}

			// Remove all *other* duplicates, keeping the latest (or first if tie)
			foreach (var index in indices.Where(index => index != keep_index))
			{
				logger.LogInformation("Removing duplicate {package_id} {version} (keeping {kept_version})", id, GetVersionFromLine(lines[index]), GetVersionFromLine(lines[keep_index]));
				lines_to_remove.Add(index);
			}
		}

		if (lines_to_remove.Count == 0)
		{
			logger.LogInformation("No duplicate PackageVersion entries found in {path}.", packages_props_path);
			return 0;
		}

		// Lines are filtered by their original index, so removing several lines cannot shift the
		// positions being tested.
		var new_lines = lines.Where((_, index) => !lines_to_remove.Contains(index));

		File.WriteAllLines(packages_props_path, new_lines);
		return lines_to_remove.Count;
	}

	/// <summary>
	/// Returns an empty string for a non-matching line, which CompareVersions then orders
	/// ordinally.
	/// </summary>
	private static string GetVersionFromLine(string line)
	{
		var match = PackageVersionLineRegex.Match(line);
		return match.Success ? match.Groups["version"].Value : string.Empty;
	}

	/// <summary>
	/// Uses semantic order when both strings parse, and ordinal order otherwise. For example,
	/// 10.0.0 ranks above 9.0.0 semantically, although ordinally "1" sorts before "9".
	/// </summary>
	private static int CompareVersions(string a, string b)
	{
		if (NuGetVersion.TryParse(a, out var va) && NuGetVersion.TryParse(b, out var vb))
			return va.CompareTo(vb);
		return string.CompareOrdinal(a, b);
	}

	/// <summary>
	/// Prints a banner to standard error for people reading the console, and also logs a warning
	/// with the count for log consumers.
	/// </summary>
	private void WarnAboutDuplicatePackageVersions(IReadOnlyList<(string package_id, IReadOnlyList<string> versions)> duplicates)
	{
		var rule = new string('=', 80);

		Console.Error.WriteLine();
		Console.Error.WriteLine("\u001b[1;31m" + rule);
		Console.Error.WriteLine("  DUPLICATE PackageVersion ENTRIES in Directory.Packages.props");
		Console.Error.WriteLine("  NuGet resolves the FIRST entry per id, which can silently pin an OLD version.");
		Console.Error.WriteLine(rule);

		foreach (var (package_id, versions) in duplicates)
		{
			Console.Error.WriteLine("    " + package_id + "  ->  " + string.Join(", ", versions));
		}

		Console.Error.WriteLine(rule);
		Console.Error.WriteLine("  Run 'lr-nuget-update --dedup' to remove duplicates (keeping the highest version).");
		Console.Error.WriteLine(rule + "\u001b[0m");
		Console.Error.WriteLine();

		logger.LogWarning("Found {count} duplicated PackageVersion id(s) in Directory.Packages.props; run with --dedup to clean.", duplicates.Count);
	}

	/// <summary>
	/// An exact pin, a string that is not a range, or a range without a lower bound yields the
	/// target as is. If the target does not parse or equals the lower bound, the pin is kept
	/// verbatim. Otherwise the lower bound moves to the target and becomes inclusive, the upper
	/// bound and its bracket are kept, and so is the separator. For example, "[1.0.0, 2.0.0)" with
	/// a target of 1.5.0 becomes "[1.5.0, 2.0.0)".
	/// </summary>
	public static string FormatPinnedVersion(string current_pin, string target_version)
	{
		if (NuGetVersion.TryParse(current_pin, out _))
			return target_version;

		if (!VersionRange.TryParse(current_pin, out var range) || range.MinVersion is null)
			return target_version;

		if (!NuGetVersion.TryParse(target_version, out var target) || target == range.MinVersion)
			return current_pin;

		var separator = current_pin.Contains(", ", StringComparison.Ordinal) ? ", " : ",";

		// OriginalVersion keeps the upper bound as written, for example "2.0" rather than "2.0.0".
		// An open range leaves this part empty, as in "[1.5.0, )".
		var max_part = range.MaxVersion != null ? range.MaxVersion.OriginalVersion ?? range.MaxVersion.ToNormalizedString() : string.Empty;
		var close_bracket = range.MaxVersion != null && range.IsMaxInclusive ? "]" : ")";

		return $"[{target}{separator}{max_part}{close_bracket}";
	}

	/// <summary>
	/// Warns about packages pinned both in Directory.Packages.props and in an imported file (usually
	/// the subproject's Directory.Build.props). NuGet keeps the first PackageReference, so the pin in
	/// Directory.Packages.props is ignored.
	/// </summary>
	private void WarnAboutPinsInSeveralFiles(string solution_directory, IReadOnlyList<(string package_id, string props_version, ImportedPackageVersion held_pin)> pins)
	{
		// Uses the same banner layout as the duplicate warning, so both stand out the same way on
		// standard error.
		var rule = new string('=', 80);

		Console.Error.WriteLine();
		Console.Error.WriteLine("\u001b[1;31m" + rule);
		Console.Error.WriteLine("  PACKAGES PINNED IN Directory.Packages.props AND IN AN IMPORTED FILE");
		Console.Error.WriteLine("  The imported pin is held; the Directory.Packages.props entry is left untouched.");
		Console.Error.WriteLine("  Remove the Directory.Packages.props entry (restore warns NU1506 about duplicates).");
		Console.Error.WriteLine(rule);

		foreach (var (package_id, props_version, held_pin) in pins)
		{
			Console.Error.WriteLine($"    {package_id}  ->  {props_version} (Directory.Packages.props), {held_pin.Version} ({Path.GetRelativePath(solution_directory, held_pin.SourceFile)})");
		}

		Console.Error.WriteLine(rule + "\u001b[0m");
		Console.Error.WriteLine();

		logger.LogWarning("Found {count} package id(s) pinned both in Directory.Packages.props and in an imported file; they are not updated.", pins.Count);
	}

	/// <summary>
	/// The lowest version a pin can resolve to: the exact version, or the minimum of a range.
	/// </summary>
	static bool TryParsePinnedVersion(string pinned_version, [NotNullWhen(true)] out NuGetVersion? version)
	{
		if (NuGetVersion.TryParse(pinned_version, out version))
			return true;

		// For example, "[1.2.0, 2.0.0)" yields 1.2.0. "(, 2.0.0]" has no minimum, so it fails.
		if (VersionRange.TryParse(pinned_version, out var range) && range.MinVersion is not null)
		{
			version = range.MinVersion;
			return true;
		}

		version = null;
		return false;
	}

	/// <summary>
	/// Reads both the singular and the plural element and splits the values on semicolons. Files
	/// with malformed XML and values with property references are skipped. Unsupported frameworks
	/// are dropped, and the result is sorted by short folder name, such as net8.0.
	/// </summary>
	static IReadOnlyList<NuGet.Frameworks.NuGetFramework> ReadTargetFrameworks(IEnumerable<string> project_files)
	{
		var frameworks = new HashSet<NuGet.Frameworks.NuGetFramework>();

		foreach (var file in project_files)
		{
			System.Xml.Linq.XDocument document;
			try
			{
				document = System.Xml.Linq.XDocument.Load(file);
			}
			catch (System.Xml.XmlException)
			{
				continue;
			}

			var target_framework_ids = document
				.Descendants()
				.Where(element => element.Name.LocalName is "TargetFramework" or "TargetFrameworks")
				.SelectMany(element => element.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
				.Where(value => !value.Contains("$(", StringComparison.Ordinal));

			foreach (var id in target_framework_ids)
			{
				var framework = NuGet.Frameworks.NuGetFramework.Parse(id);
				if (!framework.IsUnsupported)
					frameworks.Add(framework);
			}
		}

		return [.. frameworks.OrderBy(o => o.GetShortFolderName(), StringComparer.OrdinalIgnoreCase)];
	}

	/// <summary>
	/// Searches recursively and drops any path containing "_OriginalFiles" anywhere, matched
	/// case-sensitively.
	/// </summary>
	private static string[] FindFilesInSolution(string solution_directory, string search_pattern)
	{
		return Directory.GetFiles(solution_directory, search_pattern, SearchOption.AllDirectories)
			.Where(o => !o.Contains("_OriginalFiles"))
			.ToArray();
	}

	/// <summary>
	/// The wildcard also returns names such as "App.sln.DotSettings". The filter keeps only names
	/// ending exactly in .sln or .slnx.
	/// </summary>
	private static string[] FindSolutionFiles(string directory)
	{
		return Directory.GetFiles(directory, "*.sln*", SearchOption.TopDirectoryOnly)
			.Where(f => f.EndsWith(".sln", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
			.ToArray();
	}

	/// <summary>
	/// A solution is edited only when Directory.Packages.props sits beside it. The file extension
	/// picks the XML or the text editor.
	/// </summary>
	private static void EnsureDirectoryPackagePropsIsInSolutionItems(string[] solution_files)
	{
		foreach (var solution_file in solution_files)
		{
			// Find Directory.Packages.props in the same directory as the solution
			var solution_directory = Path.GetDirectoryName(solution_file);
			var packages_props_file = Path.Combine(solution_directory, "Directory.Packages.props");

			if (!File.Exists(packages_props_file))
				continue;

			if (solution_file.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
				EnsureDirectoryPackagePropsInSlnx(solution_file);
			else
				EnsureDirectoryPackagePropsInSln(solution_file);
		}
	}

	private static void EnsureDirectoryPackagePropsInSlnx(string solution_file)
	{
		var doc = new XmlDocument();
		doc.Load(solution_file);

		var root = doc.DocumentElement;
		if (root == null)
			return;

		// Check if already exists
		var existing_nodes = root.SelectNodes("//File[@Path='Directory.Packages.props']");
		if (existing_nodes != null && existing_nodes.Count > 0)
			return;

		// Find or create a folder for Solution Items
		var solution_item_folder = root.SelectSingleNode("Folder[@Name='/Solution Items/']");

		if (solution_item_folder == null)
		{
			solution_item_folder = doc.CreateElement("Folder");
			var folder_name = doc.CreateAttribute("Name");
			folder_name.Value = "/Solution Items/";
			solution_item_folder.Attributes.Append(folder_name);
			root.AppendChild(solution_item_folder);
		}

		// Create new File element
		var file_element = doc.CreateElement("File");
		var path_attr = doc.CreateAttribute("Path");
		path_attr.Value = "Directory.Packages.props";
		file_element.Attributes.Append(path_attr);

		solution_item_folder.AppendChild(file_element);

		// Save with formatting
		var settings = new XmlWriterSettings { Indent = true, IndentChars = "  ", OmitXmlDeclaration = true };
		using var writer = XmlWriter.Create(solution_file, settings);
		doc.Save(writer);
	}

	private static void EnsureDirectoryPackagePropsInSln(string solution_file)
	{
		var lines = File.ReadAllLines(solution_file).ToList();

		// Check if Directory.Packages.props is already present
		var already_exists = lines.Any(line => line.Contains("Directory.Packages.props = Directory.Packages.props"));

		if (already_exists)
			return;

		// Look for "Solution Items" folder section
		var solution_items_index = lines.FindIndex(line => line.Contains("Solution Items"));

		// Uses the first line mentioning "Solution Items", but only if the next line opens its
		// SolutionItems section. The bound check ensures the section can hold the inserted line.
		if (solution_items_index >= 0 && solution_items_index + 3 < lines.Count && lines[solution_items_index + 1].Contains("ProjectSection(SolutionItems) = preProject"))
		{
			// Found existing Solution Items folder, add to it
			// The structure is typically:
			// Project(...) = "Solution Items", "Solution Items", "{GUID}"
			//   ProjectSection(SolutionItems) = preProject
			//     File = File
			//   EndProjectSection
			// EndProject

			// Insert after ProjectSection(SolutionItems) line
			var insert_index = solution_items_index + 2;
			lines.Insert(insert_index, "    Directory.Packages.props = Directory.Packages.props");
			File.WriteAllLines(solution_file, lines);
		}
		else
		{
			// No usable Solution Items folder exists, create one
			var global_index = lines.FindIndex(line => line.Trim() == "Global");

			// Without a Global line, the solution is left unchanged.
			if (global_index >= 0)
			{
				// Insert solution items project before "Global"
				var solution_items_lines = new[]
				{
					"\nProject(\"{2150E333-8FDC-42A3-9474-1A3956D46DE8}\") = \"Solution Items\", \"Solution Items\", \"{FC1CFAD6-FDDA-48E7-8F1E-53FC3FF44485}\"",
					"\tProjectSection(SolutionItems) = preProject",
					"\t\tDirectory.Packages.props = Directory.Packages.props",
					"\tEndProjectSection",
					"EndProject"
				};

				// The new project block is spliced in directly before the Global line, keeping all
				// other lines in order.
				var new_lines = new List<string>();
				new_lines.AddRange(lines.Take(global_index));
				new_lines.AddRange(solution_items_lines);
				new_lines.AddRange(lines.Skip(global_index));

				File.WriteAllLines(solution_file, new_lines);
			}
		}
	}

	/// <summary>
	/// Only a trailing '*' acts as a wildcard, giving a case-insensitive prefix match. Any other
	/// '*' is compared literally, so "Foo*Bar" needs an exact, case-insensitive match.
	/// </summary>
	private static bool MatchesGlob(string value, string pattern)
	{
		if (pattern.EndsWith('*'))
		{
			return value.StartsWith(pattern[..^1], StringComparison.OrdinalIgnoreCase);
		}

		return string.Equals(value, pattern, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Reads every PackageReference Include in the file. The per-file set is case-sensitive; the
	/// caller merges the results case-insensitively.
	/// </summary>
	private IReadOnlyList<string> ReadPackageReferencesFromProjectFile(string csproj_file)
	{
		var package_ids = new HashSet<string>();
		using var reader = XmlReader.Create(csproj_file);

		while (reader.ReadToFollowing("PackageReference"))
		{
			var id = reader.GetAttribute("Include");
			if (!string.IsNullOrEmpty(id))
			{
				logger.LogWarning("Found package reference: {package_id}", id);
				package_ids.Add(id);
			}
		}

		return [.. package_ids];
	}
}
