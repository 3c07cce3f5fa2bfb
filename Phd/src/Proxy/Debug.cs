namespace Proxy
{
	/// <summary>
	/// Shared Phd logger; clipboard classes wrap it in per-instance loggers.
	/// </summary>
	internal static class Debug
	{
		public static Proxy.Mono.Utility.EvvorioLog.Logger Log = new Proxy.Mono.Utility.EvvorioLog.Logger("Phd");
	}
}
