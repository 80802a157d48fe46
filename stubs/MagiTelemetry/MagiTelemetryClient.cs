// Stand-in for the telemetry client library MagiTelemetry.Lib, which cannot be had here.
// A small working replacement: SendEvent queues a snapshot of the payload, Close delivers the
// queue as one JSON line per event to the file named by the MAGITELEMETRY_FILE setting
// (default: MagiTelemetry.log under the temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using MagiTelemetry.Lib.Classes;

namespace MagiTelemetry.Lib
{
    /// <summary>Telemetry servers, in the order of JalvoTor.TelemetryServer, which is cast to it.</summary>
    public enum Server
    {
        Production,
        QA,
        Development,
        Local
    }

    public static class MagiTelemetryClient
    {
        public const string OutputFileSetting = "MAGITELEMETRY_FILE";

        private static readonly object queueLock = new object();
        private static readonly List<TelemetryEvent> queue = new List<TelemetryEvent>();
        private static string clientId;
        private static Server server;

        public static void Initialize(string id, Server telemetryServer)
        {
            lock (queueLock)
            {
                clientId = id;
                server = telemetryServer;
            }
        }

        /// <summary>
        /// Takes the payload's public readable properties at once, since callers may reuse the
        /// payload object for the next event.
        /// </summary>
        public static void SendEvent(string eventName, object payload)
        {
            var properties = new Dictionary<string, object>();
            if (payload != null)
            {
                foreach (var p in payload.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
                {
                    object value = p.GetValue(payload, null);
                    properties[p.Name] = value == null || value is string || value.GetType().IsPrimitive ? value : value.ToString();
                }
            }
            lock (queueLock)
            {
                queue.Add(new TelemetryEvent
                {
                    Event = eventName,
                    ClientId = clientId,
                    Server = server.ToString(),
                    Time = DateTime.UtcNow.ToString("o"),
                    Properties = properties
                });
            }
        }

        /// <summary>Delivers the queued events in order, then empties the queue.</summary>
        public static void Close()
        {
            lock (queueLock)
            {
                var serializer = new JavaScriptSerializer();
                File.AppendAllLines(GetOutputFile(), queue.Select(e => serializer.Serialize(e)));
                queue.Clear();
            }
        }

        public static string GetOutputFile()
        {
            string file = Environment.GetEnvironmentVariable(OutputFileSetting);
            return string.IsNullOrEmpty(file) ? Path.Combine(Path.GetTempPath(), "MagiTelemetry.log") : file;
        }
    }
}

namespace MagiTelemetry.Lib.Classes
{
    /// <summary>One queued event, as delivered.</summary>
    public class TelemetryEvent
    {
        public string Event { get; set; }
        public string ClientId { get; set; }
        public string Server { get; set; }
        public string Time { get; set; }
        public Dictionary<string, object> Properties { get; set; }
    }
}
