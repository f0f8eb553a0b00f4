namespace Torritix.Services.Ph.Ome.DeviceFiltering
{
    using Torritix.Services.PHome.Objects.Persistable;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// Tells which supported device an asset is, from the device filter config file beside the program
    /// </summary>
    public class DeviceFilter
    {
        /// <summary>
        /// The device filter config file
        /// </summary>
        private const string CONFIG_FILE_NAME = "DeviceFilter.xml";

        private static DeviceFilter instance;

        private readonly List<SupportedDevice> devices;

        private DeviceFilter()
        {
            var serializer = new XmlSerializer(typeof(List<SupportedDevice>), new XmlRootAttribute("DeviceFilter"));
            using (FileStream config = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG_FILE_NAME)))
            {
                devices = (List<SupportedDevice>)serializer.Deserialize(config);
            }
        }

        /// <summary>
        /// Gets the one DeviceFilter
        /// </summary>
        public static DeviceFilter Instance
        {
            get
            {
                if (instance == null)
                    instance = new DeviceFilter();
                return instance;
            }
        }

        /// <summary>
        /// Gets the entry meant for this event source and model, case aside, else null
        /// </summary>
        public SupportedDevice GetDiagnosticForEventSourceAndModel(string eventSource, string model)
        {
            return devices.Find(device => device.EventSource != null
                && string.Equals(device.EventSource, eventSource, StringComparison.OrdinalIgnoreCase)
                && string.Equals(device.Model, model, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets the entry of the asset's device type, case aside, else null
        /// </summary>
        public SupportedDevice IsSupported(AssetOverview asset)
        {
            return devices.Find(device => string.Equals(device.DeviceType, asset.DeviceType, StringComparison.OrdinalIgnoreCase));
        }
    }
}
