/*
 * Plain record of one DHCP lease, with every field kept as text.
 */
namespace Mivanix.EslControl
{
	public class DHCPLeaseInfo
	{
		public string LeaseEndTime { get; set; }
		public string ClientMacAddress { get; set; }
		public string ClientIPAddress { get; set; }
		public string ClientHostname { get; set; }
	}
}
