using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace CipollaServiceLibrary
{
	/// <summary>
	/// What the host and its clients (blades and front ends) share: blade names and where the two
	/// services are reached.
	/// </summary>
	public static class CipollaDefs
	{
		public enum BladeID
		{
			BLADE_EFR = 1,
		}

		/// <summary>
		/// Mono's WCF has no duplex channel over named pipes, so there the same contracts go over
		/// net.tcp on 127.0.0.1: CipollaRoot at the port in the appSetting "CipollaPort" (8731 when
		/// unset) and Cipolla at the next one, because two hosts cannot listen on one port.
		/// </summary>
		public static readonly bool NamedPipes = Type.GetType("Mono.Runtime") == null;

		/// <summary>
		/// Address of a service by name, "Cipolla" or "CipollaRoot".
		/// </summary>
		public static Uri Address(string service)
		{
			if (NamedPipes)
			{
				return new Uri("net.pipe://localhost/" + service);
			}
			int port = int.Parse(ConfigurationManager.AppSettings["CipollaPort"] ?? "8731") + (service == "Cipolla" ? 1 : 0);
			return new Uri("net.tcp://127.0.0.1:" + port + "/" + service);
		}

		/// <summary>
		/// A maximum receive timeout keeps an idle duplex session open between pushes. Messages,
		/// including policies, are capped at 2097152 bytes (2 MiB).
		/// </summary>
		public static Binding CreateBinding()
		{
			if (NamedPipes)
			{
				return new NetNamedPipeBinding() { ReceiveTimeout = TimeSpan.MaxValue, MaxReceivedMessageSize = 2097152 };
			}
			return new NetTcpBinding(SecurityMode.None) { ReceiveTimeout = TimeSpan.MaxValue, MaxReceivedMessageSize = 2097152 };
		}
	}
}
