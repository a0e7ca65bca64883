// Plain stand-in for an ACTi camera's system-info page, for a camera these machines lack: it listens on port 80 of
// the loopback address it is given and answers GET /cgi-bin/system?...SYSTEM_INFO as an HTTP/1.1 server does: a
// status line and headers ending in CR LF CR LF, then the "Name = value" lines of its settings file (see camera.txt).
// As HTTP/1.1 has it, the connection stays open for the next request unless the request says "Connection: close".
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
					try
					{
						string request = "";
						byte[] buffer = new byte[256];
						int count;
						while (true)
						{
							while (!request.Contains("\r\n\r\n") && (count = client.Receive(buffer)) > 0)
								request += Encoding.ASCII.GetString(buffer, 0, count);
							int end = request.IndexOf("\r\n\r\n");
							if (end < 0)
								break;
							string head = request.Substring(0, end);
							request = request.Substring(end + 4);
							string status = "404 Not Found", body = "";
							if (head.StartsWith("GET /cgi-bin/system?") && head.Split('\r')[0].Contains("SYSTEM_INFO"))
							{
								status = "200 OK";
								body = string.Join("\n", File.ReadAllLines(m_SettingsFile)) + "\n";
							}
							client.Send(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length + "\r\n\r\n" + body));
							if (head.IndexOf("\r\nConnection: close", StringComparison.OrdinalIgnoreCase) >= 0)
								break;
						}
						client.Shutdown(SocketShutdown.Both);
					}
					catch (SocketException)
					{
						// the client went away
					}
				}
			}
		}
	}
}
