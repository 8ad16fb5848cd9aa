/*
 * Drives the shared NXOpen session's part collection directly and reads the snapshot file the
 * plug-in writes after each change. All tests share one static session, so LoadOnEmptySession
 * closes whatever parts an earlier test left open before loading the plug-in again; Assembly and
 * Child build the component trees behind the assertions on components, assembly_tree and project.
 */
using System.Reflection;
using System.Text.Json;
using NXOpen;
using NXOpen.Assemblies;
using Xunit;

namespace DesignTimeTracker.Tests;

public class NxBridgeTests
{
    // Taken the way NxBridge takes it: without ~/Documents the path is relative to the working folder.
    private static readonly string SnapshotFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DesignTimeTracker", "nx_active_part.json");
    private static readonly PartCollection Parts = Session.GetSession().Parts;

    /// <summary>Loads the plug-in on a stand-in session with no part open.</summary>
    private static void LoadOnEmptySession()
    {
        // ToList copies the parts first, because Close removes from the list being enumerated,
        // which would throw.
        foreach (var part in Parts.Cast<Part>().ToList())
            Parts.Close(part);
        NxBridge.Startup();
    }

    private static Part Assembly(string path, params Component[] children)
    {
        var assembly = new Part(path);
        foreach (var child in children)
            assembly.ComponentAssembly.RootComponent.AddChild(child);
        return assembly;
    }

    /// <summary>
    /// This form names the component after its part, as the one-argument constructor call suggests
    /// NX does by default.
    /// </summary>
    private static Component Child(Part prototype, params Component[] children) => Child(prototype, prototype.Name, children);

    private static Component Child(Part? prototype, string displayName, params Component[] children)
    {
        var component = new Component(prototype, displayName);
        foreach (var child in children)
            component.AddChild(child);
        return component;
    }

    /// <summary>
    /// Each call reads the file again, so an assertion sees what the last event wrote.
    /// </summary>
    private static JsonElement Snapshot() => JsonDocument.Parse(File.ReadAllText(SnapshotFile)).RootElement;

    private static string?[] Strings(JsonElement snapshot, string name) =>
        snapshot.GetProperty(name).EnumerateArray().Select(e => e.GetString()).ToArray();

    [Fact]
    public void SnapshotFollowsTheSessionUntilNoWorkPartIsLeftAndUnload()
    {
        LoadOnEmptySession();
        var housing = new Part("/work/PumpA/housing.prt");
        var shaft = new Part("/work/PumpA/shaft.prt");
        var pump = Assembly("/work/PumpA/pump_assembly.prt", Child(housing), Child(shaft));
        Parts.Open(housing);
        Parts.Open(shaft);
        Parts.Open(pump);
        Parts.SetDisplay(pump);

        var snapshot = Snapshot();
        // After SetDisplay(pump) the work and displayed part are the same, and the project is the
        // assembly's folder, PumpA.
        Assert.Equal(["pump_assembly", "/work/PumpA/pump_assembly.prt", "PumpA", "pump_assembly", "/work/PumpA/pump_assembly.prt"],
            new[] { "active_part", "active_part_path", "project", "displayed_part", "displayed_part_path" }
                .Select(name => snapshot.GetProperty(name).GetString()));
        // open_parts is expected in opening order.
        Assert.Equal(["housing", "shaft", "pump_assembly"], Strings(snapshot, "open_parts"));
        Assert.Equal(["housing", "shaft"], Strings(snapshot, "components"));

        Parts.SetWork(shaft);
        Assert.Equal("shaft", Snapshot().GetProperty("active_part").GetString());

        // Closing pump and housing leaves shaft as the work part, so the file stays; closing shaft
        // leaves no work part and the file is expected gone.
        Parts.Close(pump);
        Parts.Close(housing);
        Assert.True(File.Exists(SnapshotFile));
        Parts.Close(shaft);
        Assert.False(File.Exists(SnapshotFile));

        // Displaying a part again is expected to bring the file back after it was removed.
        Parts.Open(housing);
        Parts.SetDisplay(housing);
        Assert.True(File.Exists(SnapshotFile));
        NxBridge.UnloadLibrary("");
        Assert.False(File.Exists(SnapshotFile));
    }

    [Fact]
    public void ProjectComesFromTheLastDisplayedAssemblyElseTheWorkPartFolder()
    {
        LoadOnEmptySession();
        // As on a fresh load of the plug-in, before any assembly was displayed.
        typeof(NxBridge).GetField("rootAssemblyProject", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, "");
        // An empty path gives a part with an empty name and no folder, for which the test expects
        // Unknown_Project.
        var unsaved = new Part("");
        var bracket = new Part("/work/Loose/bracket.prt");
        var pump = Assembly("/work/PumpA/pump_assembly.prt", Child(bracket));
        Parts.Open(unsaved);
        Parts.Open(bracket);
        Parts.Open(pump);

        Parts.SetDisplay(unsaved);
        Assert.Equal("Unknown_Project", Snapshot().GetProperty("project").GetString());
        Parts.SetDisplay(bracket);
        // Bracket has no child components, so the project comes from its folder: /work/Loose gives
        // Loose.
        Assert.Equal("Loose", Snapshot().GetProperty("project").GetString());
        Parts.SetDisplay(pump);
        Assert.Equal("PumpA", Snapshot().GetProperty("project").GetString());
        // Once an assembly with children has been displayed, its project is expected to stay even
        // when a part from another folder is displayed later.
        Parts.SetDisplay(bracket);
        Assert.Equal("PumpA", Snapshot().GetProperty("project").GetString());
    }

    [Fact]
    public void ComponentsAreNamedOnceAndTranslatorPartsAreLeftOutWithWhatLiesBelow()
    {
        LoadOnEmptySession();
        var housing = new Part("/work/PumpA/housing.prt");
        var shaft = new Part("/work/PumpA/shaft.prt");
        var translated = new Part("/work/PumpA/PARASOLID_body.prt");
        var hidden = new Part("/work/PumpA/hidden.prt");
        // Traced tree: "housing 1" holds an unloaded "BOLT x 4" and the PARASOLID_body part with
        // hidden below it; then shaft; then housing again as "housing 2".
        var pump = Assembly("/work/PumpA/pump_assembly.prt",
            Child(housing, "housing 1", Child(null, "BOLT x 4"), Child(translated, Child(hidden))),
            Child(shaft),
            Child(housing, "housing 2"));
        Parts.Open(pump);
        Parts.SetDisplay(pump);

        var snapshot = Snapshot();
        // Expected: names come from the part, so "housing 2" appears as housing; the unloaded
        // "BOLT x 4" appears as BOLT; the PARASOLID_body part and hidden below it drop out;
        // components lists each name once while assembly_tree keeps the second housing.
        Assert.Equal(["housing", "BOLT", "shaft"], Strings(snapshot, "components"));
        Assert.Equal("""[{"name":"housing","children":[{"name":"BOLT"}]},{"name":"shaft"},{"name":"housing"}]""",
            snapshot.GetProperty("assembly_tree").GetRawText());
    }
}
