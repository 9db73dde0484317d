using System;

namespace QuickControls.Entity
{
	/// <summary>
	/// Noise Control Type
	/// </summary>
	public enum NoiseControlType : byte
	{
		/// <summary>
		/// Off
		/// </summary>
		Off,
		/// <summary>
		/// Active Noise Cancelation
		/// </summary>
		ActiveNoiseCancelation,
		/// <summary>
		/// Ambient Sound
		/// </summary>
		AmbientSound,
		/// <summary>
		/// Adaptive
		/// </summary>
		Adaptive
	}
}
