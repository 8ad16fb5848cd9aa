// Stand-in for NX, the CAD host, and its NX Open API, which can't be had here. It holds only what
// NxBridge calls, plus the least a host program needs to play NX's part: opening and closing
// parts, setting the work and displayed part (each calling the registered handlers) and building
// a component tree.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using NXOpen.Assemblies;

namespace NXOpen
{
    public class Session
    {
        private static readonly Session theSession = new Session();

        private Session()
        {
            Parts = new PartCollection();
        }

        public PartCollection Parts { get; private set; }

        public static Session GetSession() { return theSession; }
    }

    public class BasePart
    {
        /// <summary>Name is the file name without its extension, as NX names a part.</summary>
        public BasePart(string fullPath)
        {
            FullPath = fullPath;
            Name = Path.GetFileNameWithoutExtension(fullPath);
        }

        public string Name { get; private set; }
        public string FullPath { get; private set; }
    }

    public class Part : BasePart
    {
        public Part(string fullPath) : base(fullPath)
        {
            ComponentAssembly = new ComponentAssembly(this);
        }

        public ComponentAssembly ComponentAssembly { get; private set; }
    }

    public class PartCollection : IEnumerable
    {
        public delegate void PartOpenedHandler(BasePart part);
        public delegate void PartClosedHandler(BasePart part);
        public delegate void WorkPartChangedHandler(BasePart oldPart);

        private readonly List<Part> parts = new List<Part>();
        private PartOpenedHandler partOpened;
        private PartClosedHandler partClosed;
        private WorkPartChangedHandler workPartChanged;

        public Part Work { get; private set; }
        public Part Display { get; private set; }

        public void AddPartOpenedHandler(PartOpenedHandler handler) { partOpened += handler; }
        public void AddPartClosedHandler(PartClosedHandler handler) { partClosed += handler; }
        public void AddWorkPartChangedHandler(WorkPartChangedHandler handler) { workPartChanged += handler; }

        public IEnumerator GetEnumerator() { return parts.GetEnumerator(); }

        public void Open(Part part)
        {
            parts.Add(part);
            if (partOpened != null) partOpened(part);
        }

        /// <summary>Displaying a part also makes it the work part.</summary>
        public void SetDisplay(Part part)
        {
            Display = part;
            SetWork(part);
        }

        public void SetWork(Part part)
        {
            Part oldPart = Work;
            Work = part;
            if (workPartChanged != null) workPartChanged(oldPart);
        }

        /// <summary>Closing the displayed or work part leaves none.</summary>
        public void Close(Part part)
        {
            parts.Remove(part);
            if (Display == part) Display = null;
            if (Work == part) Work = null;
            if (partClosed != null) partClosed(part);
        }
    }
}

namespace NXOpen.Assemblies
{
    public class ComponentAssembly
    {
        public ComponentAssembly(Part owner)
        {
            RootComponent = new Component(owner, owner.Name);
        }

        public Component RootComponent { get; private set; }
    }

    public class Component
    {
        private readonly List<Component> children = new List<Component>();

        /// <summary>The prototype may be null, as for a component whose part is not loaded.</summary>
        public Component(BasePart prototype, string displayName)
        {
            Prototype = prototype;
            DisplayName = displayName;
            Name = prototype != null ? prototype.Name : "";
        }

        public object Prototype { get; private set; }
        public string DisplayName { get; private set; }
        public string Name { get; private set; }

        public Component AddChild(Component child)
        {
            children.Add(child);
            return child;
        }

        public Component[] GetChildren() { return children.ToArray(); }
    }
}
