/*
 * Keeps a JSON file in the user's Personal folder up to date with the NX session's work part,
 * displayed part, open parts and assembly structure. Startup gets the session, creates the folder,
 * registers handlers for part open, part close and work-part change, and writes once. Each handler
 * calls WriteActivePartInfo, which rebuilds and overwrites the whole file. A project name is kept
 * in static state: it is set when the displayed part is a non-empty assembly and reused
 * afterwards. Unloading, or having no work part, deletes the file, and nearly every step swallows
 * exceptions so that a failure leaves a field empty.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using NXOpen;
using NXOpen.Assemblies;

public class NxBridge
{
    private static readonly string DataDir = 
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DesignTimeTracker");
    private static readonly string ActivePartFile = Path.Combine(DataDir, "nx_active_part.json");
    private static Session theSession;
    /// <summary>
    /// Set only after every handler is registered and the first write is done, so a Startup that
    /// throws before that point leaves it false and a later call runs again.
    /// </summary>
    private static bool isRegistered = false;
    /// <summary>
    /// Holds the project of the last assembly that was displayed. No code here clears it, so once
    /// it is set it takes priority over the work part's folder.
    /// </summary>
    private static string rootAssemblyProject = "";

    public static void Main() { }

    public static int Startup()
    {
        // Repeated Startup calls return at once, so the handlers are not added a second time.
        if (isRegistered) return 0;
        try
        {
            theSession = Session.GetSession();
            if (!Directory.Exists(DataDir)) Directory.CreateDirectory(DataDir);

            theSession.Parts.AddPartOpenedHandler(new PartCollection.PartOpenedHandler(OnPartOpened));
            theSession.Parts.AddPartClosedHandler(new PartCollection.PartClosedHandler(OnPartClosed));
            theSession.Parts.AddWorkPartChangedHandler(new PartCollection.WorkPartChangedHandler(OnWorkPartChanged));

            WriteActivePartInfo();
            isRegistered = true;
        }
        catch { }
        return 0;
    }

    public static int GetUnloadOption(string dummy) { return 3; }
    /// <summary>
    /// Deleting the file on unload means no snapshot remains once the library is gone.
    /// </summary>
    public static void UnloadLibrary(string dummy) { try { ClearActivePartFile(); } catch { } }

    private static void OnPartOpened(BasePart part) { WriteActivePartInfo(); }
    private static void OnPartClosed(BasePart part) { WriteActivePartInfo(); }
    private static void OnWorkPartChanged(BasePart oldPart) { WriteActivePartInfo(); }

    private static void WriteActivePartInfo()
    {
        try
        {
            Part workPart = null;
            // A Work getter that throws is handled like a null work part, which deletes the file
            // instead of writing it.
            try { workPart = theSession.Parts.Work; } catch { }

            if (workPart == null)
            {
                ClearActivePartFile();
                return;
            }

            string workPartName = "";
            string workPartPath = "";
            string project = "";
            try
            {
                workPartName = workPart.Name;
            }
            catch { }
            try
            {
                workPartPath = workPart.FullPath;
            }
            catch { }

            string displayPartName = "";
            string displayPartPath = "";
            try
            {
                Part displayPart = theSession.Parts.Display;
                if (displayPart != null)
                {
                    displayPartName = displayPart.Name;
                    displayPartPath = displayPart.FullPath;
                }
            }
            catch { }

            // The display part counts as an assembly only when its root component has at least one
            // child. A part with no component assembly, or with an empty one, does not count.
            bool isDisplayAssembly = false;
            try
            {
                Part displayPart = theSession.Parts.Display;
                if (displayPart != null && displayPart.ComponentAssembly != null && displayPart.ComponentAssembly.RootComponent != null)
                {
                    if (displayPart.ComponentAssembly.RootComponent.GetChildren().Length > 0) 
                        isDisplayAssembly = true;
                }
            }
            catch { }

            // Example: displaying D:\Jobs\Pump\pump_asm.prt stores "Pump". If a single
            // non-assembly part is displayed later, the project stays "Pump". The work part's
            // folder is used only while no assembly has been seen. If the display path could not
            // be read, DetectProject stores "Unknown_Project", and that value is reused as well.
            if (isDisplayAssembly)
            {
                rootAssemblyProject = DetectProject(displayPartPath);
                project = rootAssemblyProject;
            }
            else if (!string.IsNullOrEmpty(rootAssemblyProject))
            {
                project = rootAssemblyProject;
            }
            else
            {
                project = DetectProject(workPartPath);
            }

            var allParts = new List<string>();
            try
            {
                // Lists every part loaded in the session, not only the parts in the assembly. A
                // part whose Name throws is left out.
                foreach (Part p in theSession.Parts)
                {
                    try { allParts.Add(p.Name); } catch { }
                }
            }
            catch { }

            var sbTree = new StringBuilder();
            try
            {
                Part displayPart = theSession.Parts.Display;
                if (displayPart != null && displayPart.ComponentAssembly != null && displayPart.ComponentAssembly.RootComponent != null)
                {
                    BuildAssemblyTree(displayPart.ComponentAssembly.RootComponent, sbTree, 0);
                }
            }
            catch { }

            var components = new List<string>();
            try
            {
                Part displayPart = theSession.Parts.Display;
                if (displayPart != null && displayPart.ComponentAssembly != null && displayPart.ComponentAssembly.RootComponent != null)
                {
                    CollectAllComponents(displayPart.ComponentAssembly.RootComponent, components);
                }
            }
            catch { }

            var sb = new StringBuilder();
            sb.AppendLine("{");
            // Local time without an offset, second precision; the invariant culture keeps the
            // colons and the Gregorian year whatever the session's culture.
            sb.AppendLine("  \"timestamp\": \"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "\",");
            sb.AppendLine("  \"active_part\": \"" + EscapeJson(workPartName) + "\",");
            sb.AppendLine("  \"active_part_path\": \"" + EscapeJson(workPartPath) + "\",");
            sb.AppendLine("  \"project\": \"" + EscapeJson(project) + "\",");
            sb.AppendLine("  \"displayed_part\": \"" + EscapeJson(displayPartName) + "\",");
            sb.AppendLine("  \"displayed_part_path\": \"" + EscapeJson(displayPartPath) + "\",");

            sb.Append("  \"open_parts\": [");
            for (int i = 0; i < allParts.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append("\"" + EscapeJson(allParts[i]) + "\"");
            }
            sb.AppendLine("],");

            sb.Append("  \"components\": [");
            for (int i = 0; i < components.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append("\"" + EscapeJson(components[i]) + "\"");
            }
            sb.AppendLine("],");

            // Each tree entry ends in a comma, so trimming removes the last one. For example,
            // {"name":"a"},{"name":"b"}, becomes {"name":"a"},{"name":"b"}, which keeps the array
            // valid.
            sb.AppendLine("  \"assembly_tree\": [" + sbTree.ToString().TrimEnd(',', '\n', '\r') + "]");
            sb.AppendLine("}");

            File.WriteAllText(ActivePartFile, sb.ToString());
        }
        catch { }
    }

    private static void ClearActivePartFile()
    {
        try
        {
            if (File.Exists(ActivePartFile)) File.Delete(ActivePartFile);
        }
        catch { }
    }

    /// <summary>
    /// Returns the name of the folder that directly contains the file. For example,
    /// D:\Work\Bracket\bracket.prt gives "Bracket". An empty path, a path with no directory part,
    /// or an exception gives "Unknown_Project".
    /// </summary>
    private static string DetectProject(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return "Unknown_Project";
        try
        {
            string dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir))
                return new DirectoryInfo(dir).Name;
        }
        catch { }
        return "Unknown_Project";
    }

    /// <summary>
    /// Walks the tree depth first into one flat list, keeping each exact name once, in the order it
    /// is first met. A child whose name resolves to empty is skipped along with its whole subtree.
    /// </summary>
    private static void CollectAllComponents(Component comp, List<string> result)
    {
        try
        {
            var children = comp.GetChildren();
            foreach (var child in children)
            {
                string name = GetComponentPartName(child);
                if (!string.IsNullOrEmpty(name) && !result.Contains(name)) result.Add(name);
                if (!string.IsNullOrEmpty(name)) CollectAllComponents(child, result);
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes one {"name":...} object per named child, each followed by a comma. A "children" array
    /// is added only when the child has children of its own. If every grandchild is skipped, that
    /// array is empty.
    /// </summary>
    private static void BuildAssemblyTree(Component comp, StringBuilder sb, int depth)
    {
        try
        {
            var children = comp.GetChildren();
            foreach (var child in children)
            {
                string name = GetComponentPartName(child);
                if (string.IsNullOrEmpty(name)) continue;
                
                sb.Append("{\"name\":\"" + EscapeJson(name) + "\"");
                Component[] grandChildren = null;
                try { grandChildren = child.GetChildren(); } catch { }
                if (grandChildren != null && grandChildren.Length > 0)
                {
                    sb.Append(",\"children\":[");
                    BuildAssemblyTree(child, sb, depth + 1);
                    // Removes the comma left by the last nested entry before the array is closed.
                    // Directly after "[" there is no comma, so nothing is removed there.
                    if (sb.Length > 0 && sb[sb.Length - 1] == ',') sb.Length--;
                    sb.Append("]");
                }
                sb.Append("},");
            }
        }
        catch { }
    }

    /// <summary>
    /// Tries three sources in order: the prototype part's Name, then DisplayName cut before its
    /// last " x " (for example, "bolt x 4" gives "bolt"), then the component's own Name. Whichever
    /// source succeeds, names matched by IsInternalPart come back as "".
    /// </summary>
    private static string GetComponentPartName(Component comp)
    {
        string partName = "";
        try
        {
            BasePart basePart = null;
            try
            {
                basePart = (BasePart)comp.Prototype;
            }
            catch { }

            if (basePart != null)
            {
                try { partName = basePart.Name; } catch { }
            }
        }
        catch { }

        if (string.IsNullOrEmpty(partName))
        {
            try
            {
                string dispName = comp.DisplayName;
                if (!string.IsNullOrEmpty(dispName))
                {
                    int idx = dispName.LastIndexOf(" x ");
                    // The test idx > 0 keeps a display name that starts with " x " whole.
                    if (idx > 0) partName = dispName.Substring(0, idx);
                    else partName = dispName;
                }
            }
            catch { }
        }

        if (string.IsNullOrEmpty(partName))
        {
            try { partName = comp.Name; } catch { }
        }

        if (string.IsNullOrEmpty(partName) || IsInternalPart(partName)) return "";
        return partName;
    }

    /// <summary>
    /// Checks three fixed name prefixes, ignoring case. A name that starts with any of them is
    /// dropped from open trees and component lists.
    /// </summary>
    private static bool IsInternalPart(string name)
    {
        if (name.StartsWith("Open CASCADE STEP translator", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith("PARASOLID", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.StartsWith("JT translator", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Only backslashes and double quotes are escaped, and backslashes go first so the added ones
    /// are not doubled. For example, C:\a"b becomes C:\\a\"b. Null or empty input gives "".
    /// </summary>
    private static string EscapeJson(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
