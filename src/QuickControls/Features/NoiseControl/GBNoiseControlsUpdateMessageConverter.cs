/*
 * Reads the noise control mode from the first byte of a noise control update message into a new
 * NoiseControls object.
 */
using SPPMessageParser.SPPMessage;
using QuickControls.Entity;

namespace QuickControls.Features.NoiseControl
{
    public class GBNoiseControlsUpdateMessageConverter
    {
        GBSPPMessage message;
        NoiseControls entity;

        public GBNoiseControlsUpdateMessageConverter(NoiseControls entity)
        {
            this.entity = entity;
        }

        public GBNoiseControlsUpdateMessageConverter(GBSPPMessage message)
        {
            this.message = message;
        }

        public GBNoiseControlsUpdateMessageConverter()
        {
            this.message = null;
            this.entity = null;
        }

        /// <summary>
        /// Always builds a fresh entity and replaces any entity passed to the constructor. It reads
        /// message directly, so it needs an instance built from a message.
        /// </summary>
        public NoiseControls ToEntity()
        {
            this.entity = new NoiseControls();

            // A null payload, like an empty one below, returns the entity with the enum's zero
            // mode instead of failing.
            if (message.payload == null)
            {
                return entity;
            }

            int length = message.payload.Length;
            int reader = 0;

            //noiseControlState
            if (reader + 1 <= length)
            {
                this.entity.noiseControlType = (NoiseControlType)message.payload[reader];
            }

            return entity;
        }
    }
}
