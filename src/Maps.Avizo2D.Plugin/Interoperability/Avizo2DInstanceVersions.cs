using System.ComponentModel;
using System.Runtime.Serialization;

namespace Maps.Avizo2D.Plugin.Interoperability
{
    // Object is serialized and deserialized for XML-Setting stream
    [DataContract]
    public enum Avizo2DInstanceVersions
    {
        /// <summary>
        /// The serialized value is the member name, so renaming it breaks stored settings.
        /// </summary>
        [EnumMember]
        [Description("APW >= 2021.1")]
        APW
    }
}
