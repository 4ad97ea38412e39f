using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using NavisworksHost;
using VELLERIX.FlyTo;
using Xunit;

namespace VELLERIX.Tests
{
    /// <summary>
    /// The sample model open in the host stand-in, on a UI thread with a message loop, and the
    /// listener started by the add-in's button. One more item, the MEP model's root, carries its ID
    /// only in a property named "Element Id" of another category: the lookup's fallback.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        private HostForm _host;

        public Document Doc { get; } = NavisworksHost.Program.Load("sample.json");
        public List<string> MessageBoxes { get; private set; }

        public HostFixture()
        {
            var revit = new PropertyCategory("Revit");
            // The value MEP-Root is later matched as "mep-root" and "MEP-ROOT", so the lookup
            // ignores case.
            revit.Properties.Add(new DataProperty("LcRevitElementId", "Element Id", new VariantData("MEP-Root")));
            Doc.Models[1].RootItem.PropertyCategories.Add(revit);
            Autodesk.Navisworks.Api.Application.ActiveDocument = Doc;

            var shown = new ManualResetEventSlim();
            // Windows Forms needs an STA thread with a running message loop; IsBackground lets the
            // test process end even if the form is never closed.
            var ui = new Thread(() =>
            {
                MessageBoxes = Ui.CloseMessageBoxes();
                _host = new HostForm(Doc, typeof(MibeZoListenerPlugin).Assembly);
                _host.Shown += (s, e) => shown.Set();
                System.Windows.Forms.Application.Run(_host);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The button is clicked only after Shown fires, because Invoke needs the form's
            // handle; a host that does not show within 30 seconds fails the fixture.
            if (!shown.Wait(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("The host window did not open");
            ClickListenerButton();
        }

        /// <summary>
        /// Each click toggles the listener, so the constructor's click starts it and the click in
        /// Dispose stops it.
        /// </summary>
        public void ClickListenerButton() => _host.Invoke(new Action(() =>
            Ui.Field<FlowLayoutPanel>(_host, "_addIns").Controls.Cast<Button>().Single(b => b.Text == "MibeZo Listener").PerformClick()));

        public void Dispose()
        {
            ClickListenerButton();
            _host.Invoke(new Action(_host.Close));
        }
    }

    public class MibeZoListenerPluginTests : IClassFixture<HostFixture>
    {
        private const string Clash1 = "a1b2c3d4-1111-4a5b-8c9d-0e1f2a3b4c5d";
        private const string Clash2InGroup = "b2c3d4e5-2222-4b6c-9d0e-1f2a3b4c5d6e";
        private const string Clash3 = "c3d4e5f6-3333-4c7d-8e1f-2a3b4c5d6e7f";
        private const string Ping = "{\"command\":\"ping\"}";
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MibeZo", "mibezo_debug.log");
        private readonly HostFixture _host;

        public MibeZoListenerPluginTests(HostFixture host) { _host = host; }

        private string[] Selected() => _host.Doc.CurrentSelection.SelectedItems.Select(i => i.DisplayName).ToArray();

        /// <summary>
        /// Values are compared rounded to three decimals, so a component of about 0.4685 is given
        /// as 0.469.
        /// </summary>
        private void AssertCamera(double x, double y, double z, double focalDistance, double dx, double dy, double dz)
        {
            var camera = _host.Doc.CurrentViewpoint.CreateCopy();
            Assert.Equal(new[] { x, y, z, focalDistance, dx, dy, dz },
                new[] { camera.Position.X, camera.Position.Y, camera.Position.Z, camera.FocalDistance, camera.Direction.X, camera.Direction.Y, camera.Direction.Z }
                    .Select(v => Math.Round(v, 3)));
        }

        [Fact]
        public void The_button_stops_and_starts_the_listener_and_says_so_and_a_failed_start_shows_the_error()
        {
            _host.MessageBoxes.Clear();
            _host.ClickListenerButton();
            Assert.ThrowsAny<Exception>(() => Mibezo.Post(Ping));

            // Holding port 5050 makes the next click fail to start, with the error shown as a
            // message box; the third click starts the listener again so later tests can reach it.
            var portTaken = new TcpListener(IPAddress.Loopback, 5050);
            portTaken.Start();
            try { _host.ClickListenerButton(); }
            finally { portTaken.Stop(); }
            Assert.ThrowsAny<Exception>(() => Mibezo.Post(Ping));

            _host.ClickListenerButton();
            Assert.Contains("MibeZo plugin connected", Mibezo.Post(Ping));
            Assert.Collection(_host.MessageBoxes,
                stopped => Assert.Equal("MibeZo HTTP Listener stopped.", stopped),
                failed => Assert.StartsWith("Unexpected error:", failed),
                started => Assert.Contains($"Endpoint: http://localhost:5050/mibezo/\n\nLog file: {LogFile}", started));
        }

        [Fact]
        public void FlyTo_selects_both_items_of_the_clash_and_moves_the_camera()
        {
            // Eye (1, 2, 3) to target (4, 6, 3) is (3, 4, 0) of length 5, so the camera sits at
            // the eye with focal distance 5, looking along (0.6, 0.8, 0).
            Mibezo.Post($"{{\"command\":\"flyto\",\"payload\":{{\"clashGuid\":\"{Clash1}\",\"viewpoint\":{{\"eye\":[1,2,3],\"target\":[4,6,3]}}}}}}");
            Assert.Equal(new[] { "Basic Wall [316501]", "Rectangular Duct [420101]" }, Selected());
            AssertCamera(1, 2, 3, 5, 0.6, 0.8, 0);

            // In a result group, without a viewpoint: look at the centre (30, 5, 3) from an offset, distance -0.2 raised to 3.
            Mibezo.Post($"{{\"command\":\"flyto\",\"clashGuid\":\"{Clash2InGroup.ToUpperInvariant()}\"}}");
            Assert.Equal(new[] { "Basic Wall [316502]", "Rectangular Duct [420102]" }, Selected());
            // From (36, 11, 7.5) the centre lies at (-6, -6, -4.5), length about 9.605, which
            // normalises to about (-0.625, -0.625, -0.469); the GUID matched though sent in upper
            // case.
            AssertCamera(36, 11, 7.5, 9, -0.625, -0.625, -0.469);

            // This request changes neither the selection nor the camera.
            Mibezo.Post("{\"command\":\"flyto\",\"clashGuid\":\"00000000-0000-0000-0000-000000000000\"}");
            Assert.Equal(new[] { "Basic Wall [316502]", "Rectangular Duct [420102]" }, Selected());
            AssertCamera(36, 11, 7.5, 9, -0.625, -0.625, -0.469);
        }

        [Fact]
        public void Select_picks_the_items_that_carry_the_element_ids()
        {
            Mibezo.Post("{\"command\":\"select\",\"payload\":{\"elementIds\":[\"316503\",\"mep-root\",\"999999\"]}}");
            // An ID that matches no item is skipped while the others are still selected.
            Assert.Equal(new[] { "Concrete Column [316503]", "MEP.nwc" }, Selected());

            // An empty ID list leaves the previous selection in place.
            Mibezo.Post("{\"command\":\"select\",\"elementIds\":[]}");
            Assert.Equal(new[] { "Concrete Column [316503]", "MEP.nwc" }, Selected());
        }

        [Fact]
        public void ViewGroup_selects_the_items_of_all_clashes_or_else_of_the_element_ids()
        {
            // When clashGuids are given, the items of both clashes are selected and Basic Wall
            // [316501] from elementIds is not added; eye (0, 0, 10) to the origin gives direction
            // (0, 0, -1) and focal distance 10.
            Mibezo.Post($"{{\"command\":\"viewgroup\",\"payload\":{{\"clashGuids\":[\"{Clash2InGroup}\",\"{Clash3}\"],\"elementIds\":[\"316501\"],\"viewpoint\":{{\"eye\":[0,0,10],\"target\":[0,0,0]}}}}}}");
            Assert.Equal(new[] { "Basic Wall [316502]", "Rectangular Duct [420102]", "Concrete Column [316503]", "Pipe [420201]" }, Selected());
            AssertCamera(0, 0, 10, 10, 0, 0, -1);

            // Without clashGuids the element IDs decide, listed MEP.nwc before Pipe rather than in
            // request order, and with no viewpoint the camera stays where the first request put
            // it.
            Mibezo.Post("{\"command\":\"viewgroup\",\"elementIds\":[\"420201\",\"MEP-ROOT\"]}");
            Assert.Equal(new[] { "MEP.nwc", "Pipe [420201]" }, Selected());
            AssertCamera(0, 0, 10, 10, 0, 0, -1);
        }

        [Fact]
        public void InvalidateElementCache_makes_the_next_select_read_the_element_ids_again()
        {
            var id = _host.Doc.Models[0].RootItem.DescendantsAndSelf.Single(i => i.DisplayName == "Basic Wall [316501]")
                .PropertyCategories[0].Properties[0];
            const string SelectNewId = "{\"command\":\"select\",\"elementIds\":[\"316599\"]}";
            Mibezo.Post("{\"command\":\"select\",\"elementIds\":[\"316501\"]}");
            // Changing the property after a select has read the IDs shows the lookup works from a
            // cache: the new ID 316599 finds nothing until InvalidateElementCache.
            id.Value = new VariantData("316599");
            try
            {
                Mibezo.Post(SelectNewId);
                Assert.Empty(Selected());

                MibeZoListenerPlugin.InvalidateElementCache();
                Mibezo.Post(SelectNewId);
                Assert.Equal(new[] { "Basic Wall [316501]" }, Selected());
            }
            finally
            {
                // The old value and a fresh cache are restored because the other tests share this
                // document.
                id.Value = new VariantData("316501");
                MibeZoListenerPlugin.InvalidateElementCache();
            }
        }

        [Fact]
        public void Every_step_is_written_to_the_debug_log()
        {
            Mibezo.Post("{\"command\":\"select\",\"elementIds\":[\"420101\"]}");
            // The log is read from the MibeZo folder under LocalApplicationData, the path the
            // started-listener message also names.
            var log = File.ReadAllText(LogFile);
            Assert.Contains("Received: {\"command\":\"select\",\"elementIds\":[\"420101\"]}", log);
            Assert.Contains("ExecuteSelect: 1 elements", log);
            Assert.Contains("Selected 1 items in", log);
        }
    }
}
