/*
 * Runs a hood plugin's insert command: the connection module builds a hood for the current
 * platform, the shared service inserts it, and a statistics entry is recorded when insertion
 * returns a handle. Subclasses report the platform name and version, which pick the platform id
 * and fill the statistics record. CommandInsert uses both HoodService and HoodConnModule directly,
 * so both must be assigned before it runs.
 */
namespace BelviLix.Plugins.UI
{
   using BelviLix.Plugins.Models.Hood;
   using BelviLix.DimensionStudio.NamedPipe.Hood;
   using BelviLix.Plugins.Common;
   using BelviLix.Plugins.Common.Plugin.Statistics;
   using BelviLix.Plugins.UI;
   using BelviLix.Plugins.UI.FreeUI;
   using System;
   using System.Collections.Generic;

   public abstract class HoodApplication : BasePluginApplication
   {
      /// <summary>
      /// Static, so one service is shared by every instance of every subclass.
      /// </summary>
      protected static HoodService HoodService;
      protected HoodDIMSwConnectionModule HoodConnModule;

      /// <summary>
      /// The returned name selects the platform id and is also sent with statistics.
      /// </summary>
      public abstract string GetPlatformName();
      public abstract string GetPlatformVersion();

      public HoodApplication(string pluginName, string loggingConfigurationFile) : base(pluginName, loggingConfigurationFile)
      {
      }

      public virtual void CommandInsert(Version pluginVersion, Dictionary<int, string> supplySystems, Dictionary<int, string> extractSystems)
      {
         var hood = HoodConnModule.StartInsertOperation(GetPlatformIdForOperation(), pluginVersion, base.CustomerData.ApplicationName, supplySystems, extractSystems);
         // A null hood means nothing is inserted or recorded.
         if (hood != null)
         {
            var hoodHandle = HoodService.InsertHood(hood);
            if (hoodHandle != null)
            {
               // Only the first module's product code goes into statistics.
               AddStatistics(JalvoTor.Action.Insert, hood.HoodModules[0].ProductCode, hoodHandle, GetPlatformName(), GetPlatformVersion());
            }
         }
      }

      private string GetPlatformIdForOperation()
      {
         string result = string.Empty;
         // For example "Revit" yields "REVIT"; any name not listed yields an empty string.
         switch (GetPlatformName())
         {
            case "AutoCAD":
               result = "MCACA";
               break;
            case "Revit":
               result = "REVIT";
               break;
            case "MCRevit":
               result = "MCREVIT";
               break;
         }

         return result;
      }
   }
}
