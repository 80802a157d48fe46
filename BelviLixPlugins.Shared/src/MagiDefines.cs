using System.Windows.Media;

namespace BelviLix.Plugins
{
    /// <summary>
    /// Definitions shared with BelviLix.
    /// </summary>
    public static class MagiDefines
    {
        /// <summary>
        /// The BelviLix system type ID, as read from /Part/System/Type/ID.
        /// </summary>
        public enum EWA_SystemType
        {
            Undefined = -1,
            SUPPLY = 1,
            EXTRACT = 2,
            OUTDOOR = 3,
            EXHAUST = 4,
            EWA_PipeSystemType_Heating = 5,
            EWA_PipeSystemType_Water = 6
        }

        /// <summary>
        /// The default colour of a system type, used where the customer sets none.
        /// </summary>
        public static Color GetSystemColor(EWA_SystemType systemType)
        {
            switch (systemType)
            {
                case EWA_SystemType.SUPPLY:
                    return Colors.Blue;
                case EWA_SystemType.EXTRACT:
                    return Colors.Orange;
                case EWA_SystemType.OUTDOOR:
                    return Colors.Green;
                case EWA_SystemType.EXHAUST:
                    return Colors.Brown;
                case EWA_SystemType.EWA_PipeSystemType_Heating:
                    return Colors.Red;
                default:
                    return Colors.Gray;
            }
        }
    }
}
