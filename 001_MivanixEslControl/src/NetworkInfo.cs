/*
 * Plain record of a wireless network: nullable MAC and SSID, frequency, signal strength, and one
 * on/off flag per security or cipher scheme.
 */
namespace Mivanix.EslControl
{
	public class NetworkInfo
	{
		public string? MAC { get; set; }
		public string? SSID { get; set; }
		public int Frequency { get; set; }
		public double SignalStrength { get; set; }
		public bool WPA { get; set; }
		public bool WPA2 { get; set; }
		public bool WEP { get; set; }
		public bool TKIP { get; set; }
		public bool CCMP { get; set; }
	}
}
