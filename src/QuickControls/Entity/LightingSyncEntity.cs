/*
 * Wraps the lighting sync value that LightingSyncManager encodes and sends.
 */
namespace QuickControls.Entity
{
    public class LightingSyncEntity
    {
        public LightingSyncType lightingSyncType { get; set; }
    }
}
