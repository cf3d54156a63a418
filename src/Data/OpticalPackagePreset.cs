namespace OpticalPlugin.Data
{
    /// <summary>
    /// Describes a frame+lens package preset shown in the Quick Order dialog.
    /// Stored in the store's optical_config.json under "Packages".
    /// </summary>
    public class OpticalPackagePreset
    {
        /// <summary>Display name shown as the package tile button label.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>The item category name to pre-filter the frame/item search dropdown.</summary>
        public string FrameCategory { get; set; } = string.Empty;

        /// <summary>The lens type to pre-select in the Order dialog (e.g. "Blue Cut").</summary>
        public string LensType { get; set; } = string.Empty;

        /// <summary>Combined package sell price pre-filled into the Unit Rate field.</summary>
        public decimal PackagePrice { get; set; }
    }
}
