// Stand-in for the Navisworks program: a plain Windows Forms host that does Navisworks' part for the
// add-in and no more. It opens a model file (JSON), shows a button for each add-in plug-in found in
// VELLERIX.MibeZo.dll beside it, calls Execute on the UI thread, and shows the document's selection
// and camera, writing each change to standard output as one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Plugins;
using Newtonsoft.Json.Linq;

namespace NavisworksHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: NavisworksHost.exe MODEL.json");
                Environment.Exit(2);
            }
            Autodesk.Navisworks.Api.Application.ActiveDocument = Load(args[0]);
            var addIn = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VELLERIX.MibeZo.dll"));
            System.Windows.Forms.Application.Run(new HostForm(Autodesk.Navisworks.Api.Application.ActiveDocument, addIn));
        }

        /// <summary>
        /// Builds a document from a model file: models as trees of items carrying an "Element ID"
        /// category, and clash tests whose results name their two items by Element ID; an entry
        /// with "results" of its own is a result group.
        /// </summary>
        public static Document Load(string path)
        {
            var json = JObject.Parse(File.ReadAllText(path));
            var doc = new Document { FileName = (string)json["fileName"] };
            var byId = new Dictionary<string, ModelItem>();
            foreach (var model in json["models"])
                doc.Models.Add(new Model(LoadItem(model, byId)));
            foreach (var test in json["clashTests"])
            {
                var clashTest = new ClashTest
                {
                    DisplayName = (string)test["name"],
                    Guid = (Guid)test["guid"],
                    Status = test["status"].ToObject<ClashTestStatus>()
                };
                LoadResults(test, clashTest, byId);
                doc.GetClash().TestsData.Tests.Add(clashTest);
            }
            return doc;
        }

        private static ModelItem LoadItem(JToken json, Dictionary<string, ModelItem> byId)
        {
            var item = new ModelItem((string)json["name"]);
            var id = (string)json["elementId"];
            if (id != null)
            {
                var category = new PropertyCategory("Element ID");
                category.Properties.Add(new DataProperty("Value", "Value", new VariantData(id)));
                item.PropertyCategories.Add(category);
                byId[id] = item;
            }
            foreach (var child in json["children"] ?? new JArray())
                item.Children.Add(LoadItem(child, byId));
            return item;
        }

        private static void LoadResults(JToken json, GroupItem parent, Dictionary<string, ModelItem> byId)
        {
            foreach (var entry in json["results"])
            {
                if (entry["results"] != null)
                {
                    var group = new ClashResultGroup { DisplayName = (string)entry["name"] };
                    LoadResults(entry, group, byId);
                    parent.Children.Add(group);
                    continue;
                }
                var center = entry["center"].ToObject<double[]>();
                parent.Children.Add(new ClashResult
                {
                    DisplayName = (string)entry["name"],
                    Guid = (Guid)entry["guid"],
                    Center = new Point3D(center[0], center[1], center[2]),
                    Distance = (double)entry["distance"],
                    Item1 = byId[(string)entry["item1"]],
                    Item2 = byId[(string)entry["item2"]]
                });
            }
        }
    }

    public class HostForm : Form
    {
        private readonly Label _state = new Label { Dock = DockStyle.Fill, Padding = new Padding(10) };
        private readonly FlowLayoutPanel _addIns = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
        private readonly ToolTip _toolTips = new ToolTip { ShowAlways = true };
        private readonly Document _doc;

        public HostForm(Document doc, Assembly addIn)
        {
            _doc = doc;
            Text = "Navisworks host stand-in - " + doc.FileName;
            Width = 640;
            Height = 240;
            Controls.Add(_state);
            Controls.Add(_addIns);

            // Buttons come only from classes in this one assembly that derive from AddInPlugin and
            // carry AddInPluginAttribute, one instance each, labelled from PluginAttribute;
            // Navisworks instead discovers plug-ins in its Plugins folders.
            var plugins = addIn.GetTypes().Where(t => typeof(AddInPlugin).IsAssignableFrom(t)
                && t.GetCustomAttribute<AddInPluginAttribute>() != null);
            foreach (var type in plugins)
            {
                var info = type.GetCustomAttribute<PluginAttribute>();
                var plugin = (AddInPlugin)Activator.CreateInstance(type);
                var button = new Button { Text = info.DisplayName, AutoSize = true };
                _toolTips.SetToolTip(button, info.ToolTip);
                button.Click += (s, e) => plugin.Execute();
                _addIns.Controls.Add(button);
            }

            doc.CurrentSelection.Changed += (s, e) => ShowState("selection: " + SelectionText());
            doc.CurrentViewpoint.Changed += (s, e) => ShowState("camera: " + CameraText());
            ShowState("opened " + doc.FileName);
        }

        private string SelectionText() =>
            string.Join(", ", _doc.CurrentSelection.SelectedItems.Select(i => i.DisplayName).DefaultIfEmpty("(none)"));

        private string CameraText()
        {
            var camera = _doc.CurrentViewpoint.CreateCopy();
            return $"position {camera.Position}, looking along {camera.Direction}, focal distance {camera.FocalDistance:0.###}";
        }

        private void ShowState(string change)
        {
            Console.WriteLine(change);
            _state.Text = $"Selection: {SelectionText()}\nCamera: {CameraText()}";
        }
    }
}
