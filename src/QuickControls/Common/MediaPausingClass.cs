using System;
using System.Threading.Tasks;
using Windows.Media.Control;

namespace QuickControls.Common
{
    /// <summary>
    /// Pauses the system's current media session for the manager app.
    /// </summary>
    internal static class MediaPausingClass
    {
        /// <summary>
        /// Returns true only when a session was playing and accepted the pause.
        /// </summary>
        public static bool PauseMediaIfPlaying()
        {
            return Task.Run(async () =>
            {
                var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
                var session = manager.GetCurrentSession();
                if (session == null || session.GetPlaybackInfo().PlaybackStatus != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                {
                    return false;
                }
                return await session.TryPauseAsync();
            }).GetAwaiter().GetResult();
        }
    }
}
