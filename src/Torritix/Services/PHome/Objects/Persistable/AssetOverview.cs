namespace Torritix.Services.PHome.Objects.Persistable
{
    using System;

    /// <summary>
    /// An asset of the AssetOverview table
    /// </summary>
    public class AssetOverview
    {
        public int Id { get; set; }

        public string IPAddress { get; set; }

        public string ServiceTag { get; set; }

        public string WarrantyStatus { get; set; }

        public string CaseStatus { get; set; }

        public string DeviceType { get; set; }

        public string Model { get; set; }

        public string EventSource { get; set; }

        public string DiagnosticStatus { get; set; }

        public DateTime? LastDiagnosticRunTime { get; set; }

        public string CaseId { get; set; }

        public string CaseTitle { get; set; }

        public DateTime? CaseCreationDate { get; set; }

        public string CaseOverviewCaseStatus { get; set; }

        public DateTime? LastTimeCaseOverviewUpdated { get; set; }

        /// <summary>
        /// Description of the device type, from the device filter
        /// </summary>
        public string DeviceTypeDescription { get; set; }

        /// <summary>
        /// Name of the diagnostic tool that runs on the asset
        /// </summary>
        public string DiagsToolType { get; set; }
    }
}
