/*
 * Drives CommandListener over HTTP and checks what it answers and which requests reach
 * CommandReceived. xUnit builds a new instance for each test, so every test starts its own
 * listener in the constructor, records each raised event in _received and stops the listener in
 * Dispose. Ping and every request that is not a known command must be answered without raising the
 * event, while known commands raise it with their fields filled in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using VELLERIX.Listener;
using Xunit;

namespace VELLERIX.Tests
{
    public class CommandListenerTests : IDisposable
    {
        private readonly List<CommandReceivedEventArgs> _received = new List<CommandReceivedEventArgs>();
        private readonly CommandListener _listener = new CommandListener();

        public CommandListenerTests()
        {
            // The handler is attached before Start so that no request arriving after Start can
            // raise the event unrecorded.
            _listener.CommandReceived += (s, e) => _received.Add(e);
            _listener.Start();
        }

        public void Dispose() => _listener.Dispose();

        [Fact]
        public void Ping_answers_that_the_plugin_is_connected()
        {
            // Ping is answered by the listener itself with a fixed JSON body; the empty list shows
            // it is not passed on as a command.
            Assert.Equal("{\"success\":true,\"message\":\"MibeZo plugin connected\"}", Mibezo.Post("{\"command\":\"ping\"}"));
            Assert.Empty(_received);
        }

        [Fact]
        public void Commands_raise_CommandReceived_with_the_fields_of_a_nested_or_flat_payload()
        {
            // The mixed-case "FlyTo" arrives as "flyto", and since this viewpoint gives no fov the
            // event carries 60.
            Mibezo.Post(@"{""command"":""FlyTo"",""payload"":{""clashGuid"":""g1"",""viewpoint"":{""eye"":[1,2,3],""target"":[4,5,6],""up"":[0,0,1]}}}");
            Mibezo.Post(@"{""command"":""select"",""elementIds"":[""a"",""b""]}");
            // Here the fields sit at the top level rather than under "payload", and the given fov
            // of 45 is kept.
            Mibezo.Post(@"{""command"":""viewgroup"",""clashGuids"":[""g2""],""elementIds"":[""c""],""viewpoint"":{""eye"":[0,0,0],""target"":[1,1,1],""fov"":45}}");

            // Assert.Collection requires exactly three events, in the order the requests were
            // posted.
            Assert.Collection(_received,
                flyTo =>
                {
                    Assert.Equal("flyto", flyTo.Command);
                    Assert.Equal("g1", flyTo.ClashGuid);
                    Assert.Equal(new double[] { 1, 2, 3 }, flyTo.Viewpoint.Eye);
                    Assert.Equal(new double[] { 4, 5, 6 }, flyTo.Viewpoint.Target);
                    Assert.Equal(new double[] { 0, 0, 1 }, flyTo.Viewpoint.Up);
                    Assert.Equal(60, flyTo.Viewpoint.Fov);
                },
                select =>
                {
                    Assert.Equal("select", select.Command);
                    Assert.Equal(new[] { "a", "b" }, select.ElementIds);
                },
                viewGroup =>
                {
                    Assert.Equal("viewgroup", viewGroup.Command);
                    Assert.Equal(new[] { "g2" }, viewGroup.ClashGuids);
                    Assert.Equal(new[] { "c" }, viewGroup.ElementIds);
                    Assert.Equal(new double[] { 1, 1, 1 }, viewGroup.Viewpoint.Target);
                    Assert.Equal(45, viewGroup.Viewpoint.Fov);
                });
        }

        [Fact]
        public void Requests_that_are_not_commands_are_answered_by_the_rules()
        {
            var preflight = Mibezo.Send(new HttpMethod("OPTIONS"));
            Assert.Equal(204, (int)preflight.StatusCode);
            Assert.Equal("*", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("POST, OPTIONS", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("Content-Type", preflight.Headers.GetValues("Access-Control-Allow-Headers").Single());

            Assert.Equal(405, (int)Mibezo.Send(HttpMethod.Get).StatusCode);
            // Malformed JSON and a body without a "command" field both get 400, while an unknown
            // command gets a JSON answer with success false.
            Assert.Equal(400, (int)Mibezo.Send(HttpMethod.Post, "{not json").StatusCode);
            Assert.Equal(400, (int)Mibezo.Send(HttpMethod.Post, "{\"payload\":{}}").StatusCode);
            Assert.Equal("{\"success\":false,\"message\":\"Unknown command: explode\"}", Mibezo.Post("{\"command\":\"explode\"}"));
            Assert.Empty(_received);
        }
    }
}
