namespace Torritix.Services.Ph.Ome.DeviceFiltering
{
    using System.Xml.Serialization;

    /// <summary>
    /// The diagnostic of a supported device
    /// </summary>
    public class Diagnostic
    {
        /// <summary>
        /// DSET or LASSO
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; }
    }
}
