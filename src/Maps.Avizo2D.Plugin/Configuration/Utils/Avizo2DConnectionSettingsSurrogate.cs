/*
 * Data contract surrogate that lets stored connection settings be read through the "_3_17" type
 * and converted into the current Avizo2DConnectionSettings. When the serializer asks for the
 * contract of Avizo2DConnectionSettings or a derived type, it gets Avizo2DConnectionSettings_3_17.
 * Each loaded _3_17 object is then replaced by a new Avizo2DConnectionSettings built from its
 * ports, timeout and host fields. When the stored object has no connection, a new one with the
 * configured default ports is returned instead. The export and serialize hooks pass their input
 * through unchanged.
 */
using Maps.Avizo2D.Plugin.Configuration.Interfaces;
using Maps.Avizo2D.Plugin.Settings;
using System;
using System.Collections.ObjectModel;
using System.CodeDom;
using System.Reflection;
using System.Runtime.Serialization;

namespace Maps.Avizo2D.Plugin.Configuration.Utils
{
    public class Avizo2DConnectionSettingsSurrogate : IDataContractSurrogate
    {
        /// <summary>
        /// Supplies the default ports used when a loaded object has no connection.
        /// </summary>
        private readonly IAvizo2DConfiguration a2dConfiguration;

        public Avizo2DConnectionSettingsSurrogate(IAvizo2DConfiguration avizo2DConfiguration)
        {
            this.a2dConfiguration = avizo2DConfiguration;
        }

        public object GetCustomDataToExport(MemberInfo memberInfo, Type dataContractType)
        {
            return null;
        }

        public object GetCustomDataToExport(Type clrType, Type dataContractType)
        {
            return null;
        }

        public Type GetDataContractType(Type type)
        {
            // IsAssignableFrom also matches derived types. The substituted _3_17 class declares
            // the same contract name, "Avizo2DConnectionSettings", so stored data matches it.
            if (typeof(Avizo2DConnectionSettings).IsAssignableFrom(type))
            {
                return typeof(Avizo2DConnectionSettings_3_17);
            }
            return type;
        }

        public object GetDeserializedObject(object obj, Type targetType)
        {
            if (obj is Avizo2DConnectionSettings_3_17 old)
            {
                if (old?.Connection != null)
                {
                    // Only the timeout, both ports, A2DHostname, both hosts, both shared paths and
                    // Connectivity are copied. Instance version, feature options, default unit and
                    // max resolution are left to whatever the new object's constructor sets.
                    var result
                        = new Avizo2DConnectionSettings(old.Connection.AvizoPort, old.Connection.MapsPort)
                              {
                                  TimeOut = old.TimeOut
                                , A2DHostname = old.Connection.A2DHostname
                                , AvizoHost = old.Connection.AvizoHost
                                , AvizoHostSharedPath = old.Connection.AvizoHostSharedPath
                                , Connectivity = old.Connection.Connectivity
                                , MapsHost = old.Connection.MapsHost
                                , MapsHostSharedPath = old.Connection.MapsHostSharedPath
                              };
                    return result;
                }
                else
                {
                    // The loaded object had no connection, so a fresh object with the configured
                    // default Avizo2D and Maps ports takes its place. The stored timeout is not
                    // carried over.
                    return new Avizo2DConnectionSettings(this.a2dConfiguration.DefaultAvizo2DPort,
                        this.a2dConfiguration.DefaultMapsPort);
                }
            }
            else
            {
                // Every other type passes through untouched, so the surrogate affects connection
                // settings only.
                return obj;
            }
        }

        public void GetKnownCustomDataTypes(Collection<Type> customDataTypes)
        {
        }

        public object GetObjectToSerialize(object obj, Type targetType)
        {
            return obj;
        }

        public Type GetReferencedTypeOnImport(string typeName, string typeNamespace, object customData)
        {
            // During schema import, this name and namespace pair is bound to the existing class.
            // Returning null leaves every other type to normal import.
            if (typeName.Equals("Avizo2DConnectionSettings")
                && typeNamespace.Equals("Maps.Avizo2D.Plugin.Configuration"))
            {
                return typeof(Avizo2DConnectionSettings);
            }
            return null;
        }

        public CodeTypeDeclaration ProcessImportedType(CodeTypeDeclaration typeDeclaration,
            CodeCompileUnit compileUnit)
        {
            return typeDeclaration;
        }
    }
}
