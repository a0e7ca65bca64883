/*
 * Checks camera drivers over loopback. The system-info tests start a CameraServer on a per-test
 * address that answers with settings text from a temporary file, and read it back through
 * CACTiCamSysInfo. The media test drives a stream and PTZ on a Host form, then compares the
 * control calls that Host.Take collected, in order, with an expected list.
 */
using System.IO;
using System.Linq;
using System.Net;
using AxnvUnifiedControlLib;
using Xunit;
using Zaltevo.EasyView.Driver.ACTi;
using Zaltevo.EasyView.Enums;
using Zaltevo.EasyView.Stubs;

namespace Zaltevo.EasyView.Driver.Tests
{
	public class CameraSysInfoTests
	{
		/// <summary>
		/// The server is stopped and the file deleted in finally, even when the GetCameraSysInfo
		/// assertion fails, so the returned info is only read after the server has gone.
		/// </summary>
		private static CACTiCamSysInfo Ask(string Address, string Settings)
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, Settings);
			CameraServer camera = new CameraServer(IPAddress.Parse(Address), file);
			camera.Start();
			try
			{
				CACTiCamSysInfo info = new CACTiCamSysInfo(IPAddress.Parse(Address), "Admin", "123456");
				Assert.True(info.GetCameraSysInfo());
				return info;
			}
			finally
			{
				camera.Stop();
				File.Delete(file);
			}
		}

		[Fact]
		public void SystemInfoIsReadFromTheCamera()
		{
			CACTiCamSysInfo info = Ask("127.0.0.41", "Firmware Version = A1D-310\nMAC Address = 00:0f:7c:04:a1:3b\nProduction ID = ACM3011\n"
				+ "Factory Default Type = Normal\nCompany Name = ACTi Corporation\nWeb Site = http://www.acti.com\n");
			// Only the MAC differs from the served text: it comes back in upper-case hex, so
			// ToString rebuilds it from the parsed bytes.
			Assert.Equal("Firmware Version = A1D-310\nMAC Address = 00:0F:7C:04:A1:3B\nProduction ID = ACM3011\n"
				+ "Factory Default Type = Normal\nCompany Name = ACTi Corporation\nWeb Site = http://www.acti.com\n", info.ToString());
		}

		[Fact]
		public void BadMacHexReadsAsZero()
		{
			// Each field is read as hex on its own: zz and the one-digit 1 both give 0, and
			// lower-case cd gives 0xCD.
			Assert.Equal(new[] { 0, 0, 0x7C, 0, 0xAB, 0xCD }, Ask("127.0.0.42", "MAC Address = 00:zz:7C:1:AB:cd\n").m_MACAddress);
		}

		[Fact]
		public void UnreachableCameraGivesFalse()
		{
			// Nothing answers at this address, so the read returns false.
			Assert.False(new CACTiCamSysInfo(IPAddress.Parse("127.0.0.43"), "Admin", "123456").GetCameraSysInfo());
		}
	}

	public class CameraMediaControlTests
	{
		[Fact]
		public void StreamAndPelcoDPtzReachTheCamera()
		{
			using (Host host = new Host())
			{
				CACTiMediaControl media = new CACTiMediaControl(host.m_Form, "Admin", "123456", new IPEndPoint(IPAddress.Loopback, 80), "127.0.0.44");
				media.StartStream(host.m_Form, 3);
				media.SetLocation(10, 20, 330, 260);
				// SetLocation takes two corners, not a size: (10,20) to (330,260) gives 320 by
				// 240.
				Assert.Equal(new System.Drawing.Rectangle(10, 20, 320, 240), media.Bounds);
				AxnvUnifiedControl control = host.m_Form.Controls.OfType<AxnvUnifiedControl>().Single();
				control.Resolution = 2;
				TStreamConfig config = media.GetStreamConfig();
				// The config follows the control's current Resolution, so setting 2 reads back as
				// 160 by 120.
				Assert.Equal(160u, config.m_Horizontal);
				Assert.Equal(120u, config.m_Vertical);

				media.ConnectPTZ();
				// ConnectPTZ completes in the message loop, so the test pumps until PTZStatus is
				// set.
				Assert.True(Host.Pump(() => control.PTZStatus > 0));
				Assert.Equal("Pelco-D", control.Protocol);
				Assert.Equal(9600, control.BaudRate);
				media.PanTilt(-40, 40);
				media.PanTilt(0, 0);
				media.Zoom(1);
				media.Focus(enumCamFocus.NEAR);
				media.Preset(enumCamPosition.Preset, 2);
				media.BackLight(true);
				media.CamMenu(enumCamMenu.OPEN);
				media.Iris(enumCamIris.Auto);
				media.DayNight(enumCamDayNight.On);
				media.Aux(0, enumPinState.On);
				media.DisconnectPTZ();
				media.ConnectPTZ();
				Assert.Equal(1, control.PTZStatus);
				media.StopStream();
				// The frames carry address 03, the channel given to StartStream. The last byte is
				// the sum of the bytes after FF: for PanTilt(-40, 40), 03+00+0C+0A+0A = 23. Iris,
				// day/night and aux go out as their own control calls, not as frames.
				Assert.Equal(new[]
				{
					"3: Connect(0)", "3: Play()",
					"3: SendPTZCommand(FF03000C0A0A23)", "3: SendPTZCommand(FF030000000003)", "3: SendPTZCommand(FF030020000023)",
					"3: SendPTZCommand(FF030120000024)", "3: SendPTZCommand(FF030003000208)", "3: SendPTZCommand(FF030031000135)",
					"3: SendPTZCommand(FF030007004D57)", "3: PTZIris(AUTO)", "3: PTZDayNight(ON)", "3: DigitalOutput(1, 0, 0, 0)",
					"3: PTZOSD(OFF)", "3: PTZBLC(OFF)", "3: PTZDayNight(OFF)", "3: PTZMove(STOP)", "3: PTZZoom(STOP)", "3: PTZFocus(STOP)", "3: PTZIris(STOP)",
					"3: PTZOSD(OFF)", "3: PTZBLC(OFF)", "3: PTZDayNight(OFF)", "3: PTZMove(STOP)", "3: PTZZoom(STOP)", "3: PTZFocus(STOP)", "3: PTZIris(STOP)",
					"3: Stop()", "3: Disconnect()"
				}, host.Take("127.0.0.44"));
				media.Dispose();
				Assert.Null(control.GetOcx());
			}
		}
	}
}
