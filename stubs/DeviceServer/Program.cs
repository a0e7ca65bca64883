// Starts the stand-ins for the devices that these machines lack, until it is stopped:
//   DeviceServer [nvr <port> <nvr.xml>] [camera <loopback address> <camera.txt>]
using System;
using System.Net;
using System.Threading;

namespace Zaltevo.EasyView.Stubs
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			for (int i = 0; i + 2 < args.Length; i += 3)
			{
				if (args[i] == "nvr")
					new NvrServer(int.Parse(args[i + 1]), args[i + 2]).Start();
				else if (args[i] == "camera")
					new CameraServer(IPAddress.Parse(args[i + 1]), args[i + 2]).Start();
				else
					break;
				Console.WriteLine(args[i] + " stand-in on " + args[i + 1] + " with " + args[i + 2]);
			}
			if (args.Length == 0 || args.Length % 3 != 0)
			{
				Console.Error.WriteLine("DeviceServer [nvr <port> <nvr.xml>] [camera <loopback address> <camera.txt>]");
				return 1;
			}
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
