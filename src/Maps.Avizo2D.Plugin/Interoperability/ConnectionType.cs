/*
 * Ways to reach the analyzer: none, local, direct or NAT. DataContract and EnumMember let the
 * value round-trip through the XML settings stream.
 */
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Maps.Avizo2D.Plugin.Interoperability
{
    // Object is serialized and deserialized for XML-Setting stream
    [DataContract]
    public enum ConnectionType
    {
        /// <summary>
        /// First member, so it is the default zero value.
        /// </summary>
        [EnumMember]
        [Description("Enum_ConnectionType_None")]
        None,
        [EnumMember]
        [Description("Enum_ConnectionType_Local")]
        Local,
        [EnumMember]
        [Description("Enum_ConnectionType_Direct")]
        Direct,
        [EnumMember]
        [Description("Enum_ConnectionType_NAT")]
        NAT
    }
}
