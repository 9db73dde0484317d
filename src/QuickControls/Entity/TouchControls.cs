/*
 * Lock state plus per-gesture switches for the touchpad, decoded from one bitmask byte and sent as
 * one byte each.
 */
namespace QuickControls.Entity
{
    public class TouchControls
    {
        public TouchControlType touchControlState { get; set; }
        /// <summary>
        /// Four switches start On; touchControlState, TripleTapOn and TouchAndHoldOn start at the
        /// enum's zero value.
        /// </summary>
        public TouchControlType TapOn { get; set; } = TouchControlType.On;
        public TouchControlType DoubleTapOn { get; set; } = TouchControlType.On;
        public TouchControlType TripleTapOn { get; set; }
        public TouchControlType TouchAndHoldOn { get; set; }
        public TouchControlType DoubleTapOnForCalls { get; set; } = TouchControlType.On;
        public TouchControlType TouchAndHoldOnForCalls { get; set; } = TouchControlType.On;
    }
}
