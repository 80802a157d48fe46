/*
 * Holds one system of the open project as data only: the constructor sets all five properties, and
 * after that only derived classes can change them.
 */
namespace BelviLix.Plugins
{
    /// <summary>
    /// One ductwork or pipework system of the open BelviLix project.
    /// </summary>
    public class BelviLixProjectSystem
    {
        /// <summary>
        /// The arguments are stored as given, with no checks, so a null id or name stays null.
        /// </summary>
        public BelviLixProjectSystem(string id, string name, MagiDefines.EWA_SystemType systemType, string userCode, Utils.PipeSystemType pipeSystemType)
        {
            ID = id;
            Name = name;
            SystemType = systemType;
            UserCode = userCode;
            PipeSystemType = pipeSystemType;
        }

        public string ID { get; protected set; }

        public string Name { get; protected set; }

        public MagiDefines.EWA_SystemType SystemType { get; protected set; }

        public string UserCode { get; protected set; }

        public Utils.PipeSystemType PipeSystemType { get; protected set; }
    }
}
