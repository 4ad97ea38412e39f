// Stand-in for the Navisworks .NET API (Autodesk.Navisworks.Api): only the members that the add-in
// and the host stand-in call. Navisworks itself can't be had here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        /// <summary>The open document; set by the host stand-in (or a test).</summary>
        public static Document ActiveDocument { get; set; }
    }

    public class Document
    {
        public string FileName { get; set; }
        public List<Model> Models { get; } = new List<Model>();
        public DocumentCurrentSelection CurrentSelection { get; } = new DocumentCurrentSelection();
        public DocumentCurrentViewpoint CurrentViewpoint { get; } = new DocumentCurrentViewpoint();
        internal readonly Clash.DocumentClash ClashData = new Clash.DocumentClash();
    }

    public class Model
    {
        public Model(ModelItem rootItem) { RootItem = rootItem; }
        public ModelItem RootItem { get; }
    }

    public class ModelItem
    {
        public ModelItem(string displayName) { DisplayName = displayName; }
        public string DisplayName { get; }
        public List<ModelItem> Children { get; } = new List<ModelItem>();
        public List<PropertyCategory> PropertyCategories { get; } = new List<PropertyCategory>();
        public IEnumerable<ModelItem> DescendantsAndSelf =>
            new[] { this }.Concat(Children.SelectMany(c => c.DescendantsAndSelf));
    }

    public class ModelItemCollection : Collection<ModelItem> { }

    public class PropertyCategory
    {
        public PropertyCategory(string displayName) { DisplayName = displayName; }
        public string DisplayName { get; }
        public List<DataProperty> Properties { get; } = new List<DataProperty>();
    }

    public class DataProperty
    {
        public DataProperty(string name, string displayName, VariantData value)
        {
            Name = name;
            DisplayName = displayName;
            Value = value;
        }
        public string Name { get; }
        public string DisplayName { get; }
        public VariantData Value { get; set; }
    }

    /// <summary>
    /// This stub holds only display text, while the real VariantData carries typed values.
    /// </summary>
    public class VariantData
    {
        private readonly string _text;
        public VariantData(string text) { _text = text; }
        public string ToDisplayString() => _text;
    }

    /// <summary>The document's selection: a set of items, with Changed raised on every change.</summary>
    public class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();
        public event EventHandler Changed;

        public void Clear()
        {
            SelectedItems.Clear();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Add(ModelItem item) => CopyFrom(SelectedItems.Concat(new[] { item }).ToList());

        public void CopyFrom(IEnumerable<ModelItem> items)
        {
            var distinct = items.Distinct().ToList();
            SelectedItems.Clear();
            distinct.ForEach(SelectedItems.Add);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Point3D
    {
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    public class Viewpoint
    {
        public Point3D Position { get; set; } = new Point3D(0, 0, 0);
        public double FocalDistance { get; set; } = 1;
        /// <summary>The unit vector the camera looks along; PointAt turns it toward a point.</summary>
        public Point3D Direction { get; set; } = new Point3D(0, 0, -1);

        public void PointAt(Point3D point)
        {
            double dx = point.X - Position.X, dy = point.Y - Position.Y, dz = point.Z - Position.Z;
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            Direction = new Point3D(dx / length, dy / length, dz / length);
        }
    }

    /// <summary>The document's camera: read as a copy, written back with CopyFrom, which raises Changed.</summary>
    public class DocumentCurrentViewpoint
    {
        private Viewpoint _value = new Viewpoint();
        public event EventHandler Changed;

        public Viewpoint CreateCopy() => Copy(_value);

        public void CopyFrom(Viewpoint viewpoint)
        {
            _value = Copy(viewpoint);
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private static Viewpoint Copy(Viewpoint viewpoint) =>
            new Viewpoint { Position = viewpoint.Position, FocalDistance = viewpoint.FocalDistance, Direction = viewpoint.Direction };
    }

    public class SavedItem
    {
        public string DisplayName { get; set; }
        public Guid Guid { get; set; }
    }

    public class GroupItem : SavedItem
    {
        public List<SavedItem> Children { get; } = new List<SavedItem>();
    }
}
