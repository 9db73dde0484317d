/*
 * Battery levels and charging flags for both buds and the cradle.
 */
namespace QuickControls.Entity
{
    public class GBBatteryStatus
    {
        public byte leftBudCharge { get; set; }
        public byte rightBudCharge { get; set; }
        public byte cradleCharge { get; set; }
        /// <summary>
        /// True only when both bud flags are set; the cradle flag plays no part.
        /// </summary>
        public bool areBothBudsCharging { get { return this.isLeftCharging && this.isRightCharging; } }
        public bool isCradleCharging;
        public bool isLeftCharging;
        public bool isRightCharging;

        /// <summary>
        /// Levels start at 100 until a converter overwrites them; all three charging flags start
        /// false.
        /// </summary>
        public GBBatteryStatus()
        {
            this.leftBudCharge = 100;
            this.rightBudCharge = 100;
            this.cradleCharge = 100;
        }
    }
}
