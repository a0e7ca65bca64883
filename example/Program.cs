// The host's part, as EasyView plays it for the ACTi drivers, in one short WinForms program:
//   Example camera|videoserver|nvr <host[:port]> <user> <password> [camera number]
// It shows camera N on its form and prints what the drivers tell the host; closing the form stops the stream.
using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Zaltevo.EasyView.Config;
using Zaltevo.EasyView.Driver;
using Zaltevo.EasyView.Driver.ACTi;
using Zaltevo.EasyView.Driver.ACTi_NVR;

namespace Zaltevo.EasyView.Example
{
	public static class Program
	{
		[STAThread]
		public static int Main(string[] args)
		{
			// Anything but exactly four or five arguments with a known device kind first prints
			// the usage and exits with 1; a sixth or later argument is ignored.
			if (args.Length < 4 || !new[] { "camera", "videoserver", "nvr" }.Contains(args[0]))
			{
				Console.Error.WriteLine("Example camera|videoserver|nvr <host[:port]> <user> <password> [camera number]");
				return 1;
			}
			// The camera number defaults to 1, and a fifth argument that is not an unsigned number
			// makes uint.Parse throw out of Main.
			uint camera = args.Length > 4 ? uint.Parse(args[4]) : 1;
			Form form = new Form { Text = "EasyView example: " + args[0] + " " + args[1], Width = 660, Height = 520 };
			form.Show();
			// A camera is driven through the ACTi classes directly, while a video server or an NVR
			// goes through the host's IDriver interfaces. Either way, the call hands back the
			// action that stops the stream and releases the device.
			Action close = args[0] == "camera" ? ShowCamera(form, args[1], args[2], args[3], camera)
				: ShowDriver(form, args[0] == "nvr" ? (IDriver)new CACTi_NVR() : new Driver.ACTiVideoServer.ACTiVideoServer(), args[1], args[2], args[3], camera);
			// The stop action runs once the form has closed, before Application.Run returns.
			form.FormClosed += (sender, e) => close();
			Application.Run(form);
			return 0;
		}

		private static IPEndPoint EndPoint(string Host)
		{
			string[] parts = Host.Split(':');
			// "host" gives port 80 and "host:8080" gives port 8080. The first address that DNS
			// returns is used.
			return new IPEndPoint(Dns.GetHostAddresses(parts[0])[0], parts.Length > 1 ? int.Parse(parts[1]) : 80);
		}

		private static Action ShowCamera(Form form, string Host, string User, string Password, uint Camera)
		{
			IPEndPoint endPoint = EndPoint(Host);
			CACTiCamSysInfo info = new CACTiCamSysInfo(endPoint.Address, User, Password);
			Console.Write(info.GetCameraSysInfo() ? info.ToString() : "No system info from " + Host + "\n");
			CACTiMediaControl media = new CACTiMediaControl(form, User, Password, endPoint, Host);
			media.SetLocation(0, 0, form.ClientSize.Width, form.ClientSize.Height);
			media.StartStream(form, Camera);
			return () => { media.StopStream(); media.Dispose(); };
		}

		private static Action ShowDriver(Form form, IDriver driver, string Host, string User, string Password, uint Camera)
		{
			((IDriverEvent)driver).eventDriver += Print;
			driver.Connect(0, User, Password, 0, new object[] { EndPoint(Host), null, Host });
			CDeviceInfo device = new CDeviceInfo();
			if (driver is IDriverNVRServer)
			{
				TCameraInfo[] cameras;
				if (!((IDriverNVRServer)driver).GetCameraInfo(Host, out cameras) || cameras == null)
					cameras = new TCameraInfo[0];
				foreach (TCameraInfo info in cameras)
					Console.WriteLine("NVR camera " + info.m_Id + ": " + info.m_Name + " at " + info.m_IPAddress + (info.m_VideoServer ? " (video server)" : ""));
				TCameraInfo shown = cameras.FirstOrDefault(info => info.m_Id == Camera);
				// With no matching camera, the form stays empty and closing it only disposes the
				// driver.
				if (shown == null)
				{
					Console.WriteLine("The NVR lists no camera " + Camera);
					return driver.Dispose;
				}
				device.IPAddress = shown.m_IPAddress;
			}
			IDriverStream stream = (IDriverStream)driver;
			TTokenId token = stream.CanBeUsedAsStream(0, "view", 0);
			stream.ShowStream(Camera, token, form, device, 0, 0, form.ClientSize.Width, form.ClientSize.Height, 0);
			if (!(driver is IDriverNVRServer))
				((IDriverCamera)driver).CanBeUsedAsCamera(new DeviceInfo { ID = Camera, IPAddress = Host }, 0, "ptz", 0);
			// The stream is stopped with its own token before the driver is disposed.
			return () => { stream.StopStream(token); driver.Dispose(); };
		}

		private static void Print(TIOEvent IOEvent)
		{
			// Other event kinds, such as TIOPins or TIOBoxStatus, print only their type name and
			// the token's driver data.
			string text = IOEvent.GetType().Name + " " + IOEvent.m_TokenId.m_DriverData;
			if (IOEvent is TIOControl)
				text += " in control: " + ((TIOControl)IOEvent).m_InControl;
			else if (IOEvent is TIOPin)
				text += " pin " + ((TIOPin)IOEvent).m_Pin + " " + ((TIOPin)IOEvent).m_PinType + " " + (((TIOPin)IOEvent).m_PinState == Enums.enumPinState.Active ? "active" : "inactive");
			Console.WriteLine("driver event: " + text);
		}
	}
}
