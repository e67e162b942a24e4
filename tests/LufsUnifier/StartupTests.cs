/*
 * Checks that the StartupUri in App.xaml names a page compiled into the program. The test first
 * reads the attribute from the source App.xaml, found by walking up from the test output folder.
 * It then lists the keys of the assembly's "LufsUnifier.g.resources" stream. The page's path must
 * be present under both possible base URIs.
 */
using System.Collections;
using System.Resources;
using System.Xml.Linq;
using LufsUnifier.Core;
using Xunit;

namespace LufsUnifier.Tests;

public class StartupTests
{
    [Fact]
    public void StartupUri_NamesAPageTheBuiltProgramHolds()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Each step goes up one parent directory until the source tree holding
        // LufsUnifier/src/App.xaml is found.
        while (!File.Exists(Path.Combine(dir.FullName, "LufsUnifier", "src", "App.xaml")))
            dir = dir.Parent!;
        var startupUri = (string)XDocument.Load(Path.Combine(dir.FullName, "LufsUnifier", "src", "App.xaml"))
            .Root!.Attribute("StartupUri")!;

        // An attribute-only App.xaml has the application's root as its base; with markup of its own, its own place.
        var resources = new HashSet<string>();
        var assembly = typeof(FileUtils).Assembly;
        using (var reader = new ResourceReader(assembly.GetManifestResourceStream("LufsUnifier.g.resources")!))
            foreach (DictionaryEntry entry in reader)
                resources.Add((string)entry.Key);
        foreach (var appBase in new[] { "pack://application/", "pack://application/src/App.xaml" })
        {
            // For example, "MainWindow.xaml" resolves to "mainwindow.baml" from the root base and
            // to "src/mainwindow.baml" from the App.xaml base. The path is lowercased before
            // lookup, so it matches the resource keys.
            var page = new Uri(new Uri(appBase), startupUri).AbsolutePath.TrimStart('/').ToLowerInvariant();
            Assert.Contains(Path.ChangeExtension(page, ".baml"), resources);
        }
    }
}
