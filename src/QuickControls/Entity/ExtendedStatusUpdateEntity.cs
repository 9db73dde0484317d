/*
 * Carries the decoded contents of one extended status message: revision, model, battery, gesture
 * settings, noise mode, single-bud noise flag and per-side placement.
 */
namespace QuickControls.Entity
{
    public class ExtendedStatusUpdateEntity
    {
        public byte messageRevision { get; set; }
        public GBWearableDeviceType earbudType { get; set; }
        public GBBatteryStatus batteryStatus { get; set; }
        public TouchControls touchControls { get; set; }
        public NoiseControls noiseControls { get; set; }
        public bool ncWithOneBud;
        public GBPlacementStatus placementStatusLeft { get; set; }
        public GBPlacementStatus placementStatusRight { get; set; }

        /// <summary>
        /// The nested objects are created here so the converter can set their properties directly;
        /// ncWithOneBud stays false unless set.
        /// </summary>
        public ExtendedStatusUpdateEntity()
        {
            batteryStatus = new GBBatteryStatus();
            touchControls = new TouchControls();
            noiseControls = new NoiseControls();
        }
    }

}
