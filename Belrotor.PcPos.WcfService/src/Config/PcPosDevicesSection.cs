using System.Configuration;

namespace Belrotor.PcPos.WcfService.Config
{
    /// <summary>
    /// The "pcPosDevices" section of the service's configuration: the serial settings of each
    /// device, "default" among them.
    /// </summary>
    public class PcPosDevicesSection : ConfigurationSection
    {
        [ConfigurationProperty("devices")]
        [ConfigurationCollection(typeof(DeviceElement))]
        public DeviceElementCollection Devices
        {
            get { return (DeviceElementCollection)this["devices"]; }
        }
    }

    public class DeviceElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new DeviceElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((DeviceElement)element).Name;
        }
    }
}
