// Plain stand-in for an ACTi camera's system-info page, for a camera these machines lack: it listens on port 80 of
// the loopback address it is given and answers GET /cgi-bin/system?...SYSTEM_INFO with a status line, an empty line
// and the "Name = value" lines of its settings file (see camera.txt), with LF line ends, then closes.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Zaltevo.EasyView.Stubs
{
	public class CameraServer
	{
		private readonly TcpListener m_Listener;
		private readonly string m_SettingsFile;

		public CameraServer(IPAddress Address, string SettingsFile)
		{
			m_Listener = new TcpListener(Address, 80);
			m_SettingsFile = SettingsFile;
		}

		public void Start()
		{
			m_Listener.Start();
			new Thread(Serve) { IsBackground = true, Name = "Camera stand-in" }.Start();
		}

		public void Stop()
		{
			m_Listener.Stop();
		}

		private void Serve()
		{
			while (true)
			{
				Socket client;
				try
				{
					client = m_Listener.AcceptSocket();
				}
				catch
				{
					return;
				}
				using (client)
				{
					StringBuilder request = new StringBuilder();
					byte[] buffer = new byte[256];
					int count;
					while (!request.ToString().Contains("\r\n\r\n") && (count = client.Receive(buffer)) > 0)
						request.Append(Encoding.ASCII.GetString(buffer, 0, count));
					string answer = "HTTP/1.0 404 Not Found\n\n";
					if (request.ToString().StartsWith("GET /cgi-bin/system?") && request.ToString().Split('\r')[0].Contains("SYSTEM_INFO"))
						answer = "HTTP/1.0 200 OK\n\n" + string.Join("\n", File.ReadAllLines(m_SettingsFile)) + "\n";
					client.Send(Encoding.ASCII.GetBytes(answer));
					client.Shutdown(SocketShutdown.Both);
				}
			}
		}
	}
}
