/*
 * Holds the noise control mode, exchanged with the buds as one payload byte.
 */
namespace QuickControls.Entity
{

    public class NoiseControls
    {
        public NoiseControlType noiseControlType { get; set; }
    }
}
