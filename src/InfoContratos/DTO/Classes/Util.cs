/*
 * Exposes the hashed machine identifier from Maquina and a reachability check that returns false
 * on a PingException or a non-success ping status.
 */
using System.Net.NetworkInformation;

namespace InfoContratos
{
	public static class Util
	{
		public static string UUIDPlacaMae { get => Maquina.GetUniqueComputerId(); }

		public static bool IsIpAccessible(string ipAddress)
		{
			try
			{
				Ping ping = new Ping();
				PingReply reply = ping.Send(ipAddress);
				return reply.Status == IPStatus.Success;
			}
			catch (PingException)
			{
				return false;
			}
		}
	}
}
