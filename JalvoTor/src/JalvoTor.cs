/*
 * Exposes a COM-visible component that forwards plugin statistics to a telemetry client.
 * Initialize sets up the client for a chosen server. AddInsertStats and AddUpdateStats put the
 * caller's PluginStats into one shared PluginStatistics wrapper and send that wrapper under a
 * fixed event name. AddStatsObject sends any object under a name the caller picks, and FlushQueue
 * closes the client. The wrapper shows the struct's fields as read-only properties, and turns
 * Action into readable text.
 */
using System;
using System.Runtime.InteropServices;
using MagiTelemetry.Lib;
using MagiTelemetry.Lib.Classes;

namespace JalvoTor
{
    public class PluginStatistics
    {
        public PluginStatistics()
        {

        }

        /// <summary>
        /// Public and replaced on every insert or update call; each property reads whichever struct
        /// is held at that moment.
        /// </summary>
        public PluginStats statistics = new PluginStats();

        public string PluginName
        {
            get
            {
                return statistics.PluginName;
            }
        }

        public string PluginVersion
        {
            get
            {
                return statistics.PluginVersion;
            }
        }

        public string ManufacturerName
        {
            get
            {
                return statistics.ManufacturerName;
            }
        }

        public string ProductCode
        {
            get
            {
                return statistics.ProductCode;
            }
        }

        public string VariantCode
        {
            get
            {
                return statistics.VariantCode;
            }
        }


        public string Platform
        {
            get
            {
                return statistics.Platform;
            }
        }

        public string PlatformVersion
        {
            get
            {
                return statistics.PlatformVersion;
            }
        }


        public string Action
        {
            get
            {
                // Turns the enum name into words, so Manual_update gives "Manual update" and
                // Insert stays "Insert".
                return statistics.Action.ToString().Replace("_", " ");
            }
        }

    }

    /// <summary>
    /// COM callers use this interface. Initialize comes first, the Add methods follow, and
    /// FlushQueue comes last because it closes the client.
    /// </summary>
    [ComVisible(true), Guid("7D55200E-D7CA-44BB-A4B7-CB7C17357515")]
    public interface IJalvoTor
    {
        void Initialize(TelemetryServer server);

        void AddStatsObject(string statsID, object stats);

        void AddInsertStats(PluginStats stats);

        void AddUpdateStats(PluginStats stats);

        void FlushQueue();
    }

    /// <summary>
    /// ClassInterfaceType.None makes COM callers reach this class only through IJalvoTor.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), Guid("4C221A41-5616-45AE-A2F6-07B9EF5EB116"), ComVisible(true)]
    public class JalvoTor : IJalvoTor
    {
        private const string BELVILIX_PLUGINS_INSERT_EVENT = "BELVILIXPLUGIN_INSERT_PRODUCT";
        private const string BELVILIX_PLUGINS_UPDATE_EVENT = "BELVILIXPLUGIN_UPDATE_PRODUCT";
        private const string BELVILIX_PLUGINS_STATS_CLIENT_ID = "YOUR_TELEMETRY_CLIENT_ID";

        /// <summary>
        /// A single wrapper is reused for both insert and update sends, and its statistics are
        /// overwritten just before each send.
        /// </summary>
        private PluginStatistics pluginStatistics = new PluginStatistics();

        public JalvoTor()
        {
            
        }

        public void Initialize(TelemetryServer server)
        {
            // Cast relies on the Server enum in MagiTelemetry.Lib having the same underlying
            // values as TelemetryServer.
            // Must run before any Add call, since the sends below go through this client.
            MagiTelemetryClient.Initialize(BELVILIX_PLUGINS_STATS_CLIENT_ID, (MagiTelemetry.Lib.Server)server);
        }

        public void AddInsertStats(PluginStats stats)
        {
            // PluginStats is a struct, so this assignment stores a copy and later changes to the
            // caller's value are not seen.
            this.pluginStatistics.statistics = stats;
            MagiTelemetryClient.SendEvent(BELVILIX_PLUGINS_INSERT_EVENT, this.pluginStatistics);
        }

        public void AddUpdateStats(PluginStats stats)
        {
            this.pluginStatistics.statistics = stats;
            MagiTelemetryClient.SendEvent(BELVILIX_PLUGINS_UPDATE_EVENT, this.pluginStatistics);
        }

        public void AddStatsObject(string statsID, object stats)
        {
            // Skips the wrapper entirely, so the object goes to the client as given, under the
            // caller's event name.
            MagiTelemetryClient.SendEvent(statsID, stats);
        }

        public void FlushQueue()
        {
            // The queue is flushed by closing the client, not by a separate flush call.
            MagiTelemetryClient.Close();
        }


    }
}
