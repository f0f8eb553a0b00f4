namespace Torritix.Services.Ph.Ome.DeviceFiltering
{
    using System.Xml.Serialization;

    /// <summary>
    /// An entry of the device filter config file
    /// </summary>
    public class SupportedDevice
    {
        [XmlAttribute]
        public string DeviceType { get; set; }

        /// <summary>
        /// Event source of the devices the entry is meant for, null when it is for the whole type
        /// </summary>
        [XmlAttribute]
        public string EventSource { get; set; }

        [XmlAttribute]
        public string Model { get; set; }

        [XmlAttribute]
        public string Description { get; set; }

        /// <summary>
        /// The diagnostic that runs on the device
        /// </summary>
        public Diagnostic Diagnostic { get; set; }
    }
}
