using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace OpticalPlugin.Data
{
    /// <summary>
    /// Per-store optical plugin configuration, persisted in optical_config.json
    /// inside the company/database directory.
    /// </summary>
    public class OpticalPluginConfig
    {
        /// <summary>Schema version — must be > 0 for a valid config file.</summary>
        public int Version { get; set; } = 1;

        /// <summary>List of optometrist names shown in the prescription bill ComboBox.</summary>
        public List<string> Optometrists { get; set; } = new List<string>();

        /// <summary>List of external lab names shown in outsource dispatch ComboBox.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> ExternalLabs { get; set; } = new List<string>
        {
            "In-House Workshop",
            "Essilor Rx Lab",
            "Zeiss Precision Lab",
            "Local Edging Lab"
        };

        /// <summary>List of available physical anti-reflective & lens treatment coatings.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> LensCoatings { get; set; } = new List<string>
        {
            "Hard Coat",
            "ARC (Anti-Reflective)",
            "Blue Cut UV420",
            "Photochromic",
            "Super Hydrophobic"
        };

        /// <summary>Configured presets for the Quick Package buttons in the Order dialog.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<OpticalPackagePreset> Packages { get; set; } = new List<OpticalPackagePreset>
        {
            new OpticalPackagePreset { Name = "Single Vision + TR90 Frame", FrameCategory = "Eyeglass Frames", LensType = "Single Vision", PackagePrice = 1999.00m },
            new OpticalPackagePreset { Name = "Blue Cut UV420 + Acetate Frame", FrameCategory = "Eyeglass Frames", LensType = "Blue Cut", PackagePrice = 2999.00m }
        };

        /// <summary>Mapping of teammates to optical roles (e.g. "Operator" -> "Manager" or "Sales Executive").</summary>
        public Dictionary<string, string> UserRoles { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Auto-calculated service/optometry fee added to every Rx prescription order.
        /// Set to zero to disable the automatic fee.
        /// </summary>
        public decimal DefaultServiceCharge { get; set; } = 0;

        /// <summary>
        /// Default number of days to add to the DispatchDate when computing EstimatedDelivery.
        /// </summary>
        public int DefaultDeliveryLeadDays { get; set; } = 2;

        /// <summary>
        /// Internal item_id of the item used for the auto service-charge row.
        /// 0 means looked up by name at runtime and cached.
        /// </summary>
        public long ServiceChargeItemId { get; set; } = 0;

        /// <summary>
        /// Name matched against item_master when ServiceChargeItemId is 0.
        /// </summary>
        public string ServiceChargeItemName { get; set; } = "Optometry & Fitting Service Charge";

        /// <summary>
        /// Default number of months to add to the Delivery Date for Recall/Reminder calculating.
        /// </summary>
        public int DefaultRecallMonths { get; set; } = 12;

        /// <summary>
        /// Default warranty period in days for frame and lens guarantee.
        /// </summary>
        public int DefaultWarrantyDays { get; set; } = 365;

        /// <summary>
        /// Days before a power recheck offer expires.
        /// </summary>
        public int PowerRecheckDays { get; set; } = 7;
    }
}
