using System.Runtime.Serialization;

namespace BelviLix.Plugins.Models
{
    /// <summary>
    /// One named value of a unit or connection, kept as invariant text.
    /// </summary>
    [DataContract]
    public class PluginProperty
    {
        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Unit { get; set; }

        [DataMember]
        public string Editable { get; set; }
    }
}
