/*
 * Builds a pump assembly of housing and shaft, with an unloaded bolt component under housing, then
 * drives the session's part collection so each call reaches the handlers the plug-in registered.
 * Parts are opened and the assembly displayed before Startup, so only the later work-part change
 * and closes come through those handlers.
 */
using System;
using System.IO;
using NXOpen;
using NXOpen.Assemblies;

// Plays NX's part on the NX stand-in: opens an assembly, loads the plug-in, changes the work part,
// closes the parts and unloads the plug-in, printing the snapshot after each step.
public static class Program
{
    /// <summary>
    /// Personal is the user's Documents folder on Windows; the path matches the one the tests read.
    /// </summary>
    private static readonly string SnapshotFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DesignTimeTracker", "nx_active_part.json");

    public static void Main()
    {
        PartCollection parts = Session.GetSession().Parts;
        Part housing = new Part("/work/PumpA/housing.prt");
        Part shaft = new Part("/work/PumpA/shaft.prt");
        Part pump = new Part("/work/PumpA/pump_assembly.prt");
        Component housingComponent = pump.ComponentAssembly.RootComponent.AddChild(new Component(housing, "housing"));
        // A null prototype gives a component with an empty Name, showing how the printed tree
        // treats a part that is not loaded.
        housingComponent.AddChild(new Component(null, "BOLT x 4"));
        pump.ComponentAssembly.RootComponent.AddChild(new Component(shaft, "shaft"));

        parts.Open(housing);
        parts.Open(shaft);
        parts.Open(pump);
        parts.SetDisplay(pump);

        NxBridge.Startup();
        Print("Startup with pump_assembly displayed");

        parts.SetWork(shaft);
        Print("Work part changed to shaft");

        // Closing pump clears Display but not Work, which is shaft, so the next print shows a work
        // part with no displayed part.
        parts.Close(pump);
        Print("pump_assembly closed, shaft still the work part");

        // Shaft is the work part, so closing it leaves Work null before the closed handler runs.
        parts.Close(shaft);
        parts.Close(housing);
        Print("All parts closed");

        NxBridge.UnloadLibrary("");
        Print("Plug-in unloaded");
    }

    private static void Print(string step)
    {
        Console.WriteLine("== " + step);
        // A missing file prints a marker instead of throwing, since the file can be gone once no
        // work part is left.
        Console.WriteLine(File.Exists(SnapshotFile) ? File.ReadAllText(SnapshotFile) : "(no snapshot file)");
    }
}
