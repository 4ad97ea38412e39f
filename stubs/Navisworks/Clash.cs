// Stand-in for the Navisworks .NET API's clash part (Autodesk.Navisworks.Api.Clash): only the members
// that the add-in and the host stand-in call. Navisworks itself can't be had here.
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api.Clash
{
    public static class DocumentExtensions
    {
        public static DocumentClash GetClash(this Document document) => document.ClashData;
    }

    public class DocumentClash
    {
        public DocumentClashTests TestsData { get; } = new DocumentClashTests();
    }

    public class DocumentClashTests
    {
        public List<SavedItem> Tests { get; } = new List<SavedItem>();
    }

    public enum ClashTestStatus { New, Ok, Old, Partial }

    public class ClashTest : GroupItem
    {
        public ClashTestStatus Status { get; set; }
    }

    public class ClashResultGroup : GroupItem { }

    public class ClashResult : SavedItem
    {
        public Point3D Center { get; set; }
        public double Distance { get; set; }
        public ModelItem Item1 { get; set; }
        public ModelItem Item2 { get; set; }
    }
}
