/*
 * Describes one terminal entry of the pcPosDevices configuration section and lets it be serialized
 * by hand. The four values live in the ConfigurationElement's property bag under lowercase keys,
 * which the properties read and write. GetObjectData copies them out under capitalized names, and
 * the protected constructor reads those same names back through the setters.
 */
using System;
using System.Configuration;
using System.Runtime.Serialization;

namespace Belrotor.PcPos.WcfService.Config
{
    /// <summary>
    /// One device of the pcPosDevices section. GetSettings returns these as JSON, so the element
    /// writes its four values itself.
    /// </summary>
    [Serializable]
    public class DeviceElement : ConfigurationElement, ISerializable
    {
        public DeviceElement()
        {
        }

        /// <summary>
        /// Used by serialization to rebuild an element. Each value goes through its setter into the
        /// property bag, so GetString throws here if a name is absent from info.
        /// </summary>
        protected DeviceElement(SerializationInfo info, StreamingContext context)
        {
            Name = info.GetString("Name");
            DeviceType = info.GetString("DeviceType");
            BaudRate = info.GetString("BaudRate");
            StopBits = info.GetString("StopBits");
        }

        [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        /// <summary>
        /// 0 for the LAN, 1 for Magic, 2 for a serial terminal.
        /// </summary>
        [ConfigurationProperty("deviceType", DefaultValue = "0")]
        public string DeviceType
        {
            get { return (string)this["deviceType"]; }
            set { this["deviceType"] = value; }
        }

        /// <summary>
        /// Kept as a string like the other values; the default applies when the attribute is left
        /// out of configuration.
        /// </summary>
        [ConfigurationProperty("baudRate", DefaultValue = "115200")]
        public string BaudRate
        {
            get { return (string)this["baudRate"]; }
            set { this["baudRate"] = value; }
        }

        [ConfigurationProperty("stopBits", DefaultValue = "1")]
        public string StopBits
        {
            get { return (string)this["stopBits"]; }
            set { this["stopBits"] = value; }
        }

        /// <summary>
        /// Writes the four values under the names the protected constructor reads; renaming one
        /// side without the other breaks the round trip.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name", Name);
            info.AddValue("DeviceType", DeviceType);
            info.AddValue("BaudRate", BaudRate);
            info.AddValue("StopBits", StopBits);
        }
    }
}
