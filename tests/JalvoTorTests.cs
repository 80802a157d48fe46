/*
 * Checks that JalvoTor holds insert, update and custom statistics until FlushQueue and then writes
 * them out. The telemetry client's output setting is pointed at a temporary file, and each line of
 * that file is read back as one JSON event with an event name, a server and properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using JalvoTor;
using MagiTelemetry.Lib;
using Xunit;

namespace BelviLix.Plugins.Tests
{
    public class JalvoTorTests
    {
        [Fact]
        public void InsertUpdateAndCustomStatsAreDeliveredInOrderOnFlush()
        {
            string file = Path.Combine(Path.GetTempPath(), "JalvoTorTests-" + Guid.NewGuid() + ".log");
            // The environment variable sends events to the file; the finally block clears it and
            // deletes the file.
            Environment.SetEnvironmentVariable(MagiTelemetryClient.OutputFileSetting, file);
            try
            {
                IJalvoTor jalvoTor = new JalvoTor.JalvoTor();
                jalvoTor.Initialize(TelemetryServer.QA);
                jalvoTor.AddInsertStats(new PluginStats { PluginName = "AHU", ProductCode = "OBR-10", Action = JalvoTor.Action.Insert });
                jalvoTor.AddUpdateStats(new PluginStats { PluginName = "AHU", ProductCode = "OBR-20", Action = JalvoTor.Action.Manual_update });
                jalvoTor.AddStatsObject("CUSTOM_STATS", new { Count = 3 });
                jalvoTor.FlushQueue();

                var serializer = new JavaScriptSerializer();
                var events = File.ReadAllLines(file).Select(l => serializer.Deserialize<Dictionary<string, object>>(l)).ToList();
                // Events come out in the order of the Add calls: insert and update statistics get
                // fixed event names, and the custom object keeps the name it was given.
                Assert.Equal(new[] { "BELVILIXPLUGIN_INSERT_PRODUCT", "BELVILIXPLUGIN_UPDATE_PRODUCT", "CUSTOM_STATS" }, events.Select(e => (string)e["Event"]));
                Assert.All(events, e => Assert.Equal("QA", e["Server"]));

                var insert = (Dictionary<string, object>)events[0]["Properties"];
                var update = (Dictionary<string, object>)events[1]["Properties"];
                Assert.Equal("OBR-10", insert["ProductCode"]);
                Assert.Equal("Insert", insert["Action"]);
                Assert.Equal("OBR-20", update["ProductCode"]);
                // The enum value Manual_update is written with a space instead of the underscore.
                Assert.Equal("Manual update", update["Action"]);
                // The serializer reads the number back as an int, so it compares equal to 3.
                Assert.Equal(3, ((Dictionary<string, object>)events[2]["Properties"])["Count"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable(MagiTelemetryClient.OutputFileSetting, null);
                File.Delete(file);
            }
        }
    }
}
