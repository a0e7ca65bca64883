/*
 * Runs CACTi_NVR against an NvrServer that serves the XML in NvrHost.Data from a temporary file on
 * a free loopback port. NvrHost builds that setup, subscribes Host.Hear to the driver's events and
 * connects, so each test starts with a connected driver and a record of its control events. The
 * live tests show streams of the listed cameras and drive PTZ over them. The recording tests read
 * the day's timeline, then pick, drive and export playback files. Each playback test calls
 * Timeline before it plays anything back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using AxnvUnifiedControlLib;
using Xunit;
using Zaltevo.EasyView.Config;
using Zaltevo.EasyView.Controls;
using Zaltevo.EasyView.Driver.ACTi_NVR;
using Zaltevo.EasyView.Enums;
using Zaltevo.EasyView.Stubs;

namespace Zaltevo.EasyView.Driver.Tests
{
	/// <summary>The host, the NVR replacement on a free port with this data, and a CACTi_NVR connected to it</summary>
	public class NvrHost : Host
	{
		/// <summary>
		/// Camera 3's model and camera 4's missing password keep them out of the camera list.
		/// Recording 12 is listed twice and the rows are out of time order, which tests
		/// de-duplication and sorting. Recording 13 has STATUS 0 and 14 falls on the following day,
		/// so neither shows in the test day's timeline.
		/// </summary>
		private const string Data = @"<NVR>
  <CAMERA_CONFIGURATION>
    <ROW CAMERA_ID='1' CAMERA_NAME='Gate' CAMERA_MODEL='IP Camera' SERVER_IP='127.0.0.51' USERNAME='Admin' PASSWORD='123456' />
    <ROW CAMERA_ID='2' CAMERA_NAME='Yard' CAMERA_MODEL='Video Transcoder' SERVER_IP='127.0.0.52' USERNAME='Admin' PASSWORD='654321' />
    <ROW CAMERA_ID='3' CAMERA_NAME='Toaster' CAMERA_MODEL='Toaster' SERVER_IP='127.0.0.53' USERNAME='Admin' PASSWORD='123456' />
    <ROW CAMERA_ID='4' CAMERA_NAME='Hall' CAMERA_MODEL='IP Camera' SERVER_IP='127.0.0.54' USERNAME='Admin' />
  </CAMERA_CONFIGURATION>
  <VIEW_LOG_RECORDING>
    <ROW RECORDING_ID='12' CAMERA_ID='1' CAMERA_NAME='Gate' REC_TYPE='Continuous' FILELOCATION='D:\1\1000.raw' STARTTIME='2026-12-01 10:00:00' ENDTIME='2026-12-01 11:00:00' STATUS='1' />
    <ROW RECORDING_ID='11' CAMERA_ID='1' CAMERA_NAME='Gate' REC_TYPE='Continuous' FILELOCATION='D:\1\0800.raw' STARTTIME='2026-12-01 08:00:00' ENDTIME='2026-12-01 09:00:00' STATUS='1' />
    <ROW RECORDING_ID='12' CAMERA_ID='1' CAMERA_NAME='Gate' REC_TYPE='Continuous' FILELOCATION='D:\1\1000.raw' STARTTIME='2026-12-01 10:00:00' ENDTIME='2026-12-01 11:00:00' STATUS='1' />
    <ROW RECORDING_ID='13' CAMERA_ID='1' CAMERA_NAME='Gate' REC_TYPE='Continuous' FILELOCATION='D:\1\1200.raw' STARTTIME='2026-12-01 12:00:00' ENDTIME='2026-12-01 13:00:00' STATUS='0' />
    <ROW RECORDING_ID='14' CAMERA_ID='1' CAMERA_NAME='Gate' REC_TYPE='Continuous' FILELOCATION='D:\1\next.raw' STARTTIME='2026-12-02 08:00:00' ENDTIME='2026-12-02 09:00:00' STATUS='1' />
    <ROW RECORDING_ID='21' CAMERA_ID='2' CAMERA_NAME='Yard' REC_TYPE='Schedule' FILELOCATION='D:\2\0800.raw' STARTTIME='2026-12-01 08:00:00' ENDTIME='2026-12-01 09:00:00' STATUS='1' />
  </VIEW_LOG_RECORDING>
</NVR>";

		/// <summary>
		/// This is the file the server reads the XML from; Dispose deletes it.
		/// </summary>
		private readonly string m_DataFile = Path.GetTempFileName();
		private readonly NvrServer m_Server;
		public readonly string m_Address;
		public readonly CACTi_NVR m_Nvr = new CACTi_NVR();

		public NvrHost()
		{
			// Port 0 lets the system choose a free port, and the listener is stopped at once so
			// NvrServer can bind that port.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			File.WriteAllText(m_DataFile, Data);
			m_Server = new NvrServer(port, m_DataFile);
			m_Server.Start();
			// GetCameraInfo takes this host:port string, and live controls get it as
			// ASEMediaSource.
			m_Address = "127.0.0.1:" + port;
			m_Nvr.eventDriver += Hear;
			// Hear is subscribed before Connect, so no event from the connection onward is missed.
			// The object array carries the endpoint, a null and the address string.
			m_Nvr.Connect(0, "admin", "admin", 0, new object[] { new IPEndPoint(IPAddress.Loopback, port), null, m_Address });
		}

		public static CDeviceInfo Camera(string IPAddress, bool IsIPConverter = false)
		{
			// Only the address and the converter flag are filled in; ShowStream finds the camera
			// by its address.
			return new CDeviceInfo { IPAddress = IPAddress, IsIPConverter = IsIPConverter };
		}

		/// <summary>The day's recordings of camera 127.0.0.51, as the host shows them before it plays one back</summary>
		public TimeBlock[] Timeline(DateTime Day)
		{
			TimeBlock[] blocks;
			m_Nvr.GetDayRecordings(Camera("127.0.0.51"), Day, out blocks);
			return blocks;
		}

		public AxnvUnifiedControl Control(string MediaSource)
		{
			// Live controls use the camera address as MediaSource and playback controls use the
			// file path. Single throws when none or several match.
			return m_Form.Controls.OfType<AxnvUnifiedControl>().Single(control => control.MediaSource == MediaSource);
		}

		public override void Dispose()
		{
			// Teardown runs in reverse of setup, and Host's Dispose comes last so it restores
			// console output only after the driver's final calls have been written.
			m_Nvr.Dispose();
			m_Server.Stop();
			File.Delete(m_DataFile);
			base.Dispose();
		}
	}

	public class NvrLiveTests
	{
		[Fact]
		public void CameraListHoldsTheValidCameras()
		{
			using (NvrHost host = new NvrHost())
			{
				TCameraInfo[] cameras;
				Assert.True(host.m_Nvr.GetCameraInfo(host.m_Address, out cameras));
				// Only cameras 1 and 2 remain, in CAMERA_ID order and with their own credentials
				// from Data.
				Assert.Equal(new[] { "1 Gate 127.0.0.51 Admin 123456", "2 Yard 127.0.0.52 Admin 654321" },
					cameras.Select(camera => camera.m_Id + " " + camera.m_Name + " " + camera.m_IPAddress + " " + camera.m_UserName + " " + camera.m_Password));
			}
		}

		[Fact]
		public void LiveViewPlaysTheCameraThroughTheNvr()
		{
			using (NvrHost host = new NvrHost())
			{
				CACTi_NVR nvr = host.m_Nvr;
				TTokenId token = nvr.CanBeUsedAsStream(0, "view", 0);
				// An address that is not in the NVR's list throws, with the address in the
				// message.
				Exception missing = Assert.Throws<Exception>(() => nvr.ShowStream(1, token, host.m_Form, NvrHost.Camera("127.0.0.59"), 0, 0, 320, 240, 0));
				Assert.Equal("Camera 127.0.0.59 not found", missing.Message);

				nvr.ShowStream(1, token, host.m_Form, NvrHost.Camera("127.0.0.51"), 0, 0, 320, 240, 0);
				// The connection finishes in the message loop, so the test pumps until a
				// TIOControl with m_InControl arrives.
				Assert.True(Host.Pump(() => host.Events<TIOControl>().Any(control => control.m_InControl)));
				// The live view is routed through the NVR: ASE is on and its source is the NVR
				// address, while MediaSource stays the camera address. Here Connect gets 1,
				// against 0 for a direct camera and 2 for playback.
				Assert.Equal(host.m_Address, host.Control("127.0.0.51").ASEMediaSource);
				Assert.True(host.Control("127.0.0.51").EnableASE);
				Assert.Equal(new[] { "1: Connect(1)", "1: Play()" }, host.Take("127.0.0.51"));
				Assert.True(nvr.IsInStreamControl(token));
				nvr.ResizeStream(token, 10, 20, 330, 260);
				Assert.Equal(new Rectangle(10, 20, 320, 240), host.Control("127.0.0.51").Bounds);
				Assert.Equal(720u, nvr.Config(token).m_Horizontal);

				// Showing another camera on the same token first stops and disconnects the
				// previous control, then connects the new one with that camera's credentials from
				// Data.
				nvr.ShowStream(1, token, host.m_Form, NvrHost.Camera("127.0.0.52"), 0, 0, 320, 240, 0);
				Assert.Equal(new[] { "1: Stop()", "1: Disconnect()" }, host.Take("127.0.0.51"));
				Assert.True(Host.Pump(() => host.Take("127.0.0.52").Contains("1: Play()")));
				Assert.Equal("Admin", host.Control("127.0.0.52").MediaUsername);
				Assert.Equal("654321", host.Control("127.0.0.52").MediaPassword);

				nvr.StopStream(token);
				Assert.False(host.Events<TIOControl>().Last().m_InControl);
				Assert.False(nvr.IsInStreamControl(token));
				Assert.Equal(new[] { "1: Stop()", "1: Disconnect()" }, host.Take("127.0.0.52"));
			}
		}

		[Fact]
		public void ACameraThatDoesNotAnswerIsReportedOutOfControl()
		{
			using (NvrHost host = new NvrHost())
			{
				// The reachability setting is static, so it is restored in finally to keep it from
				// reaching later tests.
				AxnvUnifiedControl.SetDeviceReachable("127.0.0.52", false);
				try
				{
					host.m_Nvr.ShowStream(1, host.m_Nvr.CanBeUsedAsStream(0, "view", 0), host.m_Form, NvrHost.Camera("127.0.0.52"), 0, 0, 320, 240, 0);
					Assert.True(Host.Pump(() => host.Events<TIOControl>().Any()));
					// Pumping 200 ms more gives any further event time to arrive. Single then
					// shows that only the one out-of-control report came, and no Play followed the
					// Connect.
					Host.Pump(() => false, 200);
				}
				finally
				{
					AxnvUnifiedControl.SetDeviceReachable("127.0.0.52", true);
				}
				Assert.False(host.Events<TIOControl>().Single().m_InControl);
				Assert.Equal(new[] { "1: Connect(1)" }, host.Take("127.0.0.52"));
			}
		}

		[Fact]
		public void PtzOnALiveCameraIsPelcoD()
		{
			using (NvrHost host = new NvrHost())
			{
				CACTi_NVR nvr = host.m_Nvr;
				TTokenId token = nvr.CanBeUsedAsStream(0, "view", 0);
				nvr.ShowStream(2, token, host.m_Form, NvrHost.Camera("127.0.0.51"), 0, 0, 320, 240, 0);
				TTokenId camera = nvr.CanBeUsedAsCamera(new DeviceInfo { ID = 2, IPAddress = "127.0.0.51" }, 0, "ptz", 0);
				// Position is called before PTZ is connected, and the GOTO preset still reaches
				// the control as PTZPreset once PTZStatus is set.
				nvr.Position(camera, enumCamPosition.GOTO, 4, 0);
				Assert.True(Host.Pump(() => host.Control("127.0.0.51").PTZStatus > 0));
				Assert.Equal("Pelco-D", host.Control("127.0.0.51").Protocol);
				Assert.True(nvr.IsInPTZControl(camera));
				Assert.Contains("2: PTZPreset(GOTO, 4)", host.Take("127.0.0.51"));

				nvr.PanTilt(camera, 8, 0);
				nvr.Position(camera, enumCamPosition.Preset, 0, 0);
				nvr.Position(camera, enumCamPosition.Preset, 6, 0);
				nvr.Zoom(camera, -1);
				nvr.Focus(camera, enumCamFocus.FAR);
				nvr.Iris(camera, enumCamIris.CLOSE);
				nvr.CamMenu(camera, enumCamMenu.CLOSE, 0);
				nvr.DayNight(camera, enumCamDayNight.Night, 0);
				nvr.BackLight(camera, true, 0);
				nvr.Aux(camera, 1, enumPinState.HIGH, 0);
				// The frames carry address 02, the stream's channel, and Preset 0 sends nothing.
				// Lens frames keep the pan running: zoom's 0x40 (see LensFrames) joins the pan's
				// 0x02 as 0x42, focus far adds 0x80 for C2, and iris close sets 0x04 in the byte
				// before. Night gives PTZDayNight(ON), and aux pin 1 sets the second DigitalOutput
				// argument.
				Assert.Equal(new[]
				{
					"2: SendPTZCommand(FF020002020006)", "2: SendPTZCommand(FF02000300060B)", "2: SendPTZCommand(FF020042020046)",
					"2: SendPTZCommand(FF0200C20200C6)", "2: SendPTZCommand(FF0204C20200CA)", "2: SendPTZCommand(FF020005004D54)",
					"2: PTZDayNight(ON)", "2: PTZBLC(ON)", "2: DigitalOutput(0, 1, 0, 0)"
				}, host.Take("127.0.0.51"));

				nvr.Iris(camera, enumCamIris.STOP);
				nvr.ReleaseCamera(camera);
				Assert.False(host.Events<TIOControl>().Last().m_InControl);
			}
		}

		[Fact]
		public void PtzOnAnIPConverterIsErna()
		{
			using (NvrHost host = new NvrHost())
			{
				CACTi_NVR nvr = host.m_Nvr;
				nvr.ShowStream(1, nvr.CanBeUsedAsStream(0, "view", 0), host.m_Form, NvrHost.Camera("127.0.0.52", true), 0, 0, 320, 240, 0);
				Assert.True(Host.Pump(() => host.Take("127.0.0.52").Contains("1: Play()")));
				TTokenId camera = nvr.CanBeUsedAsCamera(new DeviceInfo { ID = 1, IPAddress = "127.0.0.52" }, 0, "ptz", 0);
				// A camera flagged IsIPConverter gets ERNA, and ID 1 becomes address 00. These
				// day/night and backlight frames match those in the video server's ERNA test.
				Assert.Equal("ERNA", host.Control("127.0.0.52").Protocol);
				nvr.DayNight(camera, enumCamDayNight.Night, 0);
				nvr.BackLight(camera, true, 0);
				Assert.Equal(new[] { "1: SendPTZCommand(020005747B)", "1: SendPTZCommand(020010060018)" }, host.Take("127.0.0.52"));
			}
		}
	}

	public class NvrRecordingTests
	{
		private static readonly DateTime Day = new DateTime(2026, 12, 1);

		[Fact]
		public void DayRecordingsComeInStartOrderOnce()
		{
			using (NvrHost host = new NvrHost())
			{
				// Asking at 13:00 still returns the whole day, so only the date counts. The
				// repeated recording 12 appears once, and the blocks come in start order, 8:00
				// before 10:00, although Data lists 10:00 first.
				TimeBlock[] blocks = host.Timeline(Day.AddHours(13));
				Assert.Equal(new[] { Day.AddHours(8), Day.AddHours(10) }, blocks.Select(block => block.m_Start));
				Assert.Equal(new[] { Day.AddHours(1), Day.AddHours(1) }, blocks.Select(block => block.m_Duration));
			}
		}

		/// <summary>The file that playback from Start connects to, or null when ShowPlaybackStream finds none</summary>
		private static string PickedFile(NvrHost host, DateTime Start)
		{
			try
			{
				host.m_Nvr.ShowPlaybackStream(host.m_Nvr.CanBeUsedAsPlayback(1, 0, Start, 0), host.m_Form, new Rectangle(0, 0, 320, 240), Start, Start, NvrHost.Camera("127.0.0.51"), "");
			}
			catch (Exception ex)
			{
				Assert.Equal("Failed to find specific NVR recording", ex.Message);
				return null;
			}
			// The newest control's MediaSource is the file that playback connected to. Last is
			// used in case earlier picks are still on the form.
			return host.m_Form.Controls.OfType<AxnvUnifiedControl>().Last().MediaSource;
		}

		[Fact]
		public void PlaybackPicksTheRecordingThatHoldsTheStartElseTheNextElseThePrevious()
		{
			using (NvrHost host = new NvrHost())
			{
				host.Timeline(Day);
				// Only the loaded day's valid recordings count. 10:30 falls inside 10–11. 9:30
				// falls in a gap and takes the next one, 10:00. 12:00 has nothing after it that
				// day, so it takes the previous one, 10:00. 7:00 takes the next, 8:00. Five days
				// on, nothing is found and the driver throws.
				Assert.Equal(@"D:\1\1000.raw", PickedFile(host, Day.AddHours(10.5)));
				Assert.Equal(@"D:\1\1000.raw", PickedFile(host, Day.AddHours(9.5)));
				Assert.Equal(@"D:\1\1000.raw", PickedFile(host, Day.AddHours(12)));
				Assert.Equal(@"D:\1\0800.raw", PickedFile(host, Day.AddHours(7)));
				Assert.Null(PickedFile(host, Day.AddDays(5)));
			}
		}

		private static int Seconds(DateTime Time)
		{
			// This is seconds since the Unix epoch, the value SetCurrentTime receives; the
			// DateTime's kind is ignored and no time-zone shift is made.
			return (int)(Time - new DateTime(1970, 1, 1)).TotalSeconds;
		}

		[Fact]
		public void PlaybackIsDrivenAndFollowsTheRecordings()
		{
			using (NvrHost host = new NvrHost())
			{
				host.Timeline(Day);
				CACTi_NVR nvr = host.m_Nvr;
				TTokenId token = nvr.CanBeUsedAsPlayback(1, 0, "playback", 0);
				nvr.ShowPlaybackStream(token, host.m_Form, new Rectangle(0, 0, 320, 240), Day.AddHours(10.5), Day, NvrHost.Camera("127.0.0.51"), "");
				Assert.True(Host.Pump(() => nvr.GetTimeStamp(token) >= Day.AddHours(10.5)));
				Assert.True(host.Events<TIOControl>().Single().m_InControl);
				Assert.Equal(enumPlayBackStates.ForwardNormal, nvr.PlaybackState(token));
				// Opening a file plays, pauses, seeks to the start time, sets rate 1 and plays
				// again. The start at 10:30 gives the seek value.
				Assert.Equal(new[] { "1: Connect(2)", "1: Play()", "1: Pause()", "1: SetCurrentTime(" + Seconds(Day.AddHours(10.5)) + ")", "1: SetPlayRate(1)", "1: Play()" },
					host.Take(@"D:\1\1000.raw"));

				nvr.PausePlayback(token);
				Assert.Equal(enumPlayBackStates.Paused, nvr.PlaybackState(token));
				nvr.FrameByFramePlayback(token, 1);
				Assert.Equal(enumPlayBackStates.FrameByFrameForward, nvr.PlaybackState(token));
				nvr.FastPlayback(token, 2);
				Assert.Equal(enumPlayBackStates.FastForward, nvr.PlaybackState(token));
				// The sign of the speed picks the direction (1 for backward) and its size the
				// rate, but -1 still gives rate 2.
				nvr.FastPlayback(token, -1);
				Assert.Equal(enumPlayBackStates.Rewind, nvr.PlaybackState(token));
				nvr.FastPlayback(token, 1);
				Assert.Equal(enumPlayBackStates.ForwardNormal, nvr.PlaybackState(token));
				nvr.GoToStart(token);
				Assert.Equal(enumPlayBackStates.GoToStart, nvr.PlaybackState(token));
				// Pause first resets rate and direction. GoToStart seeks to the current file's own
				// start, 10:00, not to the start of the day.
				Assert.Equal(new[]
				{
					"1: SetPlayRate(1)", "1: SetPlayDirection(0)", "1: Pause()", "1: PlayByFrame(1)",
					"1: SetPlayDirection(0)", "1: SetPlayRate(2)", "1: Play()", "1: SetPlayDirection(1)", "1: SetPlayRate(2)",
					"1: SetPlayDirection(0)", "1: SetPlayRate(1)",
					"1: Pause()", "1: SetCurrentTime(" + Seconds(Day.AddHours(10)) + ")", "1: SetPlayRate(1)", "1: Play()"
				}, host.Take(@"D:\1\1000.raw"));

				// the next recording, wrapping round
				nvr.GoToEnd(token);
				// After 10:00, the day's last recording, GoToEnd wraps round to the 8:00 file and
				// closes the current one first.
				Assert.Equal(enumPlayBackStates.GoToEnd, nvr.PlaybackState(token));
				Assert.Equal(new[] { "1: Stop()", "1: Disconnect()" }, host.Take(@"D:\1\1000.raw"));
				Assert.True(Host.Pump(() => host.Take(@"D:\1\0800.raw").Contains("1: Play()")));

				// outside the file: searched again; inside: seek
				nvr.SlideRecordedFile(token, Day.AddHours(10.75));
				Assert.True(Host.Pump(() => nvr.GetTimeStamp(token) >= Day.AddHours(10.75)));
				// After GoToEnd the open file is 0800.raw, so 10:45 lies outside it and reopens
				// 1000.raw. 10:15 then lies inside that file and only seeks.
				nvr.SlideRecordedFile(token, Day.AddHours(10.25));
				Assert.True(Host.Pump(() => nvr.GetTimeStamp(token) < Day.AddHours(10.5)));
				Assert.Contains("1: SetCurrentTime(" + Seconds(Day.AddHours(10.25)) + ")", host.Take(@"D:\1\1000.raw"));

				// near the file's end the time stamp moves on to the next file
				nvr.SlideRecordedFile(token, Day.AddHours(11).AddSeconds(-1));
				Assert.True(Host.Pump(() => nvr.GetTimeStamp(token) >= Day.AddHours(11).AddSeconds(-1)));
				// From 1000.raw the next recording wraps round to 0800.raw again, seen as a fresh
				// Connect(2).
				Assert.True(Host.Pump(() => host.Take(@"D:\1\0800.raw").Contains("1: Connect(2)")));

				nvr.StopPlaybackStream(token);
				Assert.False(host.Events<TIOControl>().Last().m_InControl);
				Assert.Equal(enumPlayBackStates.Unknown, nvr.PlaybackState(token));
			}
		}

		[Fact]
		public void ImagesAndRecordingsAreExported()
		{
			using (NvrHost host = new NvrHost())
			{
				host.Timeline(Day);
				string folder = Path.Combine(Path.GetTempPath(), "nvr-export");
				Directory.CreateDirectory(folder);
				CACTi_NVR nvr = host.m_Nvr;
				TTokenId token = nvr.CanBeUsedAsPlayback(1, 0, "export", 0);
				nvr.ShowPlaybackStream(token, host.m_Form, new Rectangle(0, 0, 320, 240), Day.AddHours(10.5), Day, NvrHost.Camera("127.0.0.51"), "");
				Assert.True(Host.Pump(() => nvr.GetTimeStamp(token) >= Day.AddHours(10.5)));

				nvr.SaveImageFile(token, Path.Combine(folder, "snap.bmp"));
				Assert.Equal(enumPlayBackStates.SaveImage, nvr.PlaybackState(token));
				// The image is saved as JPEG whatever extension is asked for, so snap.bmp is
				// written as snap.jpg.
				Assert.True(File.Exists(Path.Combine(folder, "snap.jpg")));

				nvr.SaveRecordedFile(token, folder, 1);
				Assert.Equal(enumPlayBackStates.SaveVideo, nvr.PlaybackState(token));
				nvr.StopSaveRecordedFile(token);
				Assert.Equal(enumPlayBackStates.ForwardNormal, nvr.PlaybackState(token));
				List<string> calls = host.Take(@"D:\1\1000.raw");
				// The clip path is the folder, then the camera name from Data, then the date as
				// yy-MM-dd, then the time as HH.mm.ss, then Record.raw. The seconds vary, so the
				// pattern accepts any two digits.
				Assert.Matches(@"^1: StartRecord\(" + folder + @"\\Gate\\26-12-01\\10\.30\.\d\d\\Record\.raw\)$", calls.Single(call => call.StartsWith("1: StartRecord(")));
				Assert.Contains("1: StopRecord()", calls);

				// stops by itself after Duration minutes
				nvr.SaveRecordedFile(token, folder, 1);
				// With Duration 1 the recording stops by itself after one minute, so the pump
				// allows 65 seconds.
				Assert.True(Host.Pump(() => nvr.PlaybackState(token) == enumPlayBackStates.ForwardNormal, 65000));
				Assert.Contains("1: StopRecord()", host.Take(@"D:\1\1000.raw"));
				nvr.StopPlaybackStream(token);
			}
		}
	}
}
