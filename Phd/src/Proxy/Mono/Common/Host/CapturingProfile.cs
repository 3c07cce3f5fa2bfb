using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Transport.EvvorioNetClient;

namespace Proxy.Mono.Common.Host
{
	public class CapturingProfile
	{
		public CapturingProfile(UserModeProfile profile)
		{
			Profile = profile;
		}

		/// <summary>
		/// A null p leaves Profile null, so every getter below falls back to its default: Key "0",
		/// quality 75, refresh 6, bandwidth -1.
		/// </summary>
		public CapturingProfile(WireProtocolScreenParameters p)
		{
			if (p is null)
				return;

			Profile = new UserModeProfile(
				"Gateway Override",
				1,
				p.ImageQuality,
				p.FgFreq,
				p.BgFreq,
				p.CaptureFreq,
				p.BandwidthLimit,
				"0");
		}

		public UserModeProfile Profile { get; private set; }

		public string Key
		{
			get
			{
				if (Profile is null)
					return "0";

				return Profile.Key;
			}
		}

		public UserModeImageType ImageType => UserModeImageType.High;

		public int CompressionRate
		{
			get
			{
				if (Profile is null)
					return 75;

				return Profile.ImageQuality;
			}
		}

		public int RefreshRate
		{
			get
			{
				if (Profile is null)
					return 6;

				// limits taken from the UserModeProfile 
				return mapIntRange(Profile.CaptureFrequency, 1, 10, 3, 15);
			}
		}

		/// <summary>
		/// Linear map rounded up, with no clamping, so inputs outside a1..b1 extrapolate. For 1..10
		/// onto 3..15 the scale is 12/9: n=1 gives 3, n=5 gives 3+ceil(5.33)=9, and n=10 gives 15.
		/// </summary>
		private int mapIntRange(int n1, int a1, int b1, int a2, int b2)
		{
			// a2 + ceiling((n1 - a1) * ((b2 - a2) / (b1 - a1)))
			return a2 + (int)System.Math.Ceiling((double)(n1 - a1) * ((double)(b2 - a2) / (double)(b1 - a1)));
		}

		public int Bandwidth
		{
			get
			{
				if (Profile is null)
					return -1;

				return Profile.BandwidthLimit;
			}
		}
	}
}
