using System.Net;
using System.Net.Sockets;

namespace MELDARIA.DRABETRO.PortController.SockPort
{
	// UDP Transfer 가 실패했을 때 Retransfer 을 실시하며 이때 정보는 보관할 수 있는 위치와 Class 가 필요하여 새로 구현함.
	public class UdpSendMessage
	{
		public byte[] Message;
		public IPEndPoint EndPoint;

		public UdpSendMessage()
		{
			Message = null;
			EndPoint = null;
		}

		public UdpSendMessage(byte[] message, IPEndPoint ipEndPoint)
		{
			Message = message;
			EndPoint = ipEndPoint;
		}

		/// <summary>
		/// A message is valid only with a non-empty payload and a destination endpoint.
		/// </summary>
		public bool IsValid()
		{
			if (Message == null)
				return false;
			if (Message.Length == 0)
				return false;
			if (EndPoint == null)
				return false;

			return true;
		}
	}
}
