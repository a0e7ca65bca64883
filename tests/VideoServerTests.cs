/*
 * Drives ACTiVideoServer.ACTiVideoServer on loopback host names through a Host: a live stream,
 * ERNA PTZ, device inputs reported as pins, and digital outputs. Connect opens the driver and
 * waits for its event control, numbered 1, to connect and play, so that later Take calls see only
 * the device's own lines. The checks compare the control calls that Host.Take returns, in order,
 * or the events that Host.Hear recorded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using AxnvUnifiedControlLib;
using Xunit;
using Zaltevo.EasyView.Config;
using Zaltevo.EasyView.Enums;

namespace Zaltevo.EasyView.Driver.Tests
{
	public class VideoServerTests
	{
		private static ACTiVideoServer.ACTiVideoServer Connect(Host host, string HostName)
		{
			ACTiVideoServer.ACTiVideoServer server = new ACTiVideoServer.ACTiVideoServer();
			server.eventDriver += host.Hear;
			server.Connect(0, "Admin", "123456", 0, new object[] { new IPEndPoint(IPAddress.Loopback, 80), null, HostName });

			// the wrapper's thread connects the event control (#1) when it runs: wait for it, so its lines are not taken as the device's
			List<string> calls = new List<string>();
			// Take clears what it returns, so the lines are gathered across pump rounds until Play
			// shows up.
			Assert.True(Host.Pump(() => { calls.AddRange(host.Take(HostName)); return calls.Contains("1: Play()"); }), "event control connected");
			Assert.Equal(new[] { "1: Connect(0)", "1: Play()" }, calls);
			return server;
		}

		private static AxnvUnifiedControl StreamControl(Host host)
		{
			return host.m_Form.Controls.OfType<AxnvUnifiedControl>().Single();
		}

		[Fact]
		public void LiveStreamIsShownConfiguredAndStopped()
		{
			using (Host host = new Host())
			{
				ACTiVideoServer.ACTiVideoServer server = Connect(host, "127.0.0.31");
				TTokenId token = server.CanBeUsedAsStream(0, "view", 0);

				// a stream that fails to connect leaves nothing behind, so a later show connects again
				AxnvUnifiedControl.SetDeviceReachable("127.0.0.31", false);
				Assert.Throws<System.Exception>(() => server.ShowStream(2, token, host.m_Form, new CDeviceInfo(), 0, 0, 320, 240, 0));
				AxnvUnifiedControl.SetDeviceReachable("127.0.0.31", true);
				// Only the Connect reached the control. The failed show leaves no control on the
				// form and nothing in stream control.
				Assert.Equal(new[] { "2: Connect(0)" }, host.Take("127.0.0.31"));
				Assert.False(server.IsInStreamControl(token));
				Assert.Empty(host.m_Form.Controls.OfType<AxnvUnifiedControl>());

				server.ShowStream(2, token, host.m_Form, new CDeviceInfo(), 0, 0, 320, 240, 0);

				Assert.Equal(new[] { "2: Connect(0)", "2: Play()" }, host.Take("127.0.0.31"));
				TIOControl inControl = host.Events<TIOControl>().Single();
				Assert.True(inControl.m_InControl);
				// m_Data carries the string that was given to CanBeUsedAsStream.
				Assert.Equal("view", inControl.m_Data);
				Assert.True(server.IsInStreamControl(token));

				server.ResizeStream(token, 10, 20, 330, 260);
				Assert.Equal(new System.Drawing.Rectangle(10, 20, 320, 240), StreamControl(host).Bounds);

				StreamControl(host).BitRate = 2;
				StreamControl(host).Resolution = 4;
				TStreamConfig config = server.Config(token);
				Assert.Equal(128u, config.m_BitRate);
				Assert.Equal(TStreamConfig.enumFormat.PAL, config.m_Format);
				Assert.Equal(352u, config.m_Horizontal);
				// BitRate 2 reads back as 128, and Resolution 4 as PAL at 352 by 288.
				Assert.Equal(288u, config.m_Vertical);
				TStreamConfig kept = new TStreamConfig();
				server.Config(token, kept);
				// The config that was set is kept as the same object, not copied, and later reads
				// return it.
				Assert.Same(kept, server.Config(token));

				server.StopStream(token);
				Assert.Equal(new[] { "2: Stop()", "2: Disconnect()" }, host.Take("127.0.0.31"));
				Assert.False(host.Events<TIOControl>().Last().m_InControl);
				Assert.False(server.IsInStreamControl(token));
				Assert.Empty(host.m_Form.Controls.OfType<AxnvUnifiedControl>());
				server.Dispose();
			}
		}

		[Fact]
		public void PtzReachesTheCameraAsErnaFrames()
		{
			using (Host host = new Host())
			{
				ACTiVideoServer.ACTiVideoServer server = Connect(host, "127.0.0.32");
				TTokenId stream = server.CanBeUsedAsStream(0, "view", 0);
				server.ShowStream(1, stream, host.m_Form, new CDeviceInfo(), 0, 0, 320, 240, 0);
				TTokenId camera = server.CanBeUsedAsCamera(new DeviceInfo { ID = 1 }, 0, "ptz", 0);
				server.Position(camera, enumCamPosition.GoToPos, 3, 0);
				host.Take("127.0.0.32");

				// connected and sent when the stream plays
				Assert.True(Host.Pump(() => StreamControl(host).PTZStatus > 0));
				Assert.Equal("ERNA", StreamControl(host).Protocol);
				Assert.Equal(2400, StreamControl(host).BaudRate);
				// Position was called before PTZ connected, and this frame carries preset 3; its
				// checksum is 02+00+02+03 = 07. ERNA runs at 2400 baud here.
				Assert.Equal(new[] { "1: SendPTZCommand(0200020307)" }, host.Take("127.0.0.32"));
				Assert.True(server.IsInPTZControl(camera));

				server.PanTilt(camera, 40, -40);
				server.Zoom(camera, 1);
				server.Focus(camera, enumCamFocus.NEAR);
				server.Iris(camera, enumCamIris.OPEN);
				server.Position(camera, enumCamPosition.Preset, 4, 0);
				server.Position(camera, enumCamPosition.Pattern, 0, 0);
				server.AutoPan(camera, 5u, 0);
				server.AutoPan(camera, enumCamLimit.Right, 0);
				server.DayNight(camera, enumCamDayNight.Night, 0);
				server.BackLight(camera, true, 0);
				server.CamMenu(camera, enumCamMenu.OPEN, 0);
				server.Aux(camera, 1, enumPinState.HighState, 0);
				// ID 1 gives address 00. PanTilt sets direction 09 and speeds 0A 0A, and each lens
				// call adds to that byte: zoom 0x20 gives 29, focus near 0x80 gives A9, and iris
				// open puts 02 in the next byte.
				Assert.Equal(new[]
				{
					"1: SendPTZCommand(02000109000C)", "1: SendPTZCommand(02000E0A0A24)",
					"1: SendPTZCommand(02000129002C)", "1: SendPTZCommand(020001A900AC)",
					"1: SendPTZCommand(020001A902AE)", "1: SendPTZCommand(020005040B)",
					"1: SendPTZCommand(0200030005)", "1: SendPTZCommand(02000F010517)",
					"1: SendPTZCommand(02000F030014)", "1: SendPTZCommand(02000F020215)",
					"1: SendPTZCommand(020005747B)", "1: SendPTZCommand(020010060018)",
					"1: SendPTZCommand(0200058087)", "1: DigitalOutput(0, 1, 0, 0)"
				}, host.Take("127.0.0.32"));

				server.ReleaseCamera(camera);
				TIOControl released = host.Events<TIOControl>().Last();
				// The release event carries the camera token it ends.
				Assert.Same(camera, released.m_TokenId);
				Assert.False(released.m_InControl);
				server.Dispose();
			}
		}

		private static List<string> Pins(Host host, enumPinType PinType)
		{
			// Each pin event is formatted as its index followed by up for Active and down
			// otherwise.
			return host.Events<TIOPin>().Where(pin => pin.m_PinType == PinType).Select(pin => pin.m_Pin + (pin.m_PinState == enumPinState.Active ? " up" : " down")).ToList();
		}

		[Fact]
		public void DeviceInputsReachTheHostAsPins()
		{
			using (Host host = new Host())
			{
				ACTiVideoServer.ACTiVideoServer server = Connect(host, "127.0.0.33");
				server.Active = true;

				// inputs are enabled after the event control plays; a start repeated is no change
				Assert.True(Host.Pump(() => { AxnvUnifiedControl.RaiseDeviceInput("127.0.0.33", false, 0x03); return Pins(host, enumPinType.Digital).Count == 2; }));
				Assert.Equal(enumBoxStatus.Ok, host.Events<TIOBoxStatus>().Single().m_Status);
				Assert.Equal(new[] { enumDirection.Input, enumDirection.Input, enumDirection.Output }, host.Events<TIOPins>().Select(pins => pins.m_Direction).ToArray());
				AxnvUnifiedControl.RaiseDeviceInput("127.0.0.33", false, 0x02);
				AxnvUnifiedControl.RaiseDeviceInput("127.0.0.33", false, 0);
				// Then 0x02 drops pin 0 and 0 drops pin 1, which gives two down events.
				Assert.Equal(new[] { "0 up", "1 up", "0 down", "1 down" }, Pins(host, enumPinType.Digital));

				AxnvUnifiedControl.RaiseDeviceInput("127.0.0.33", true, 0x06);
				AxnvUnifiedControl.RaiseDeviceInput("127.0.0.33", true, 0);
				// Motion bits sit one place higher: 0x06 sets bits 1 and 2, which are pins 0 and
				// 1.
				Assert.Equal(new[] { "0 up", "1 up", "0 down", "1 down" }, Pins(host, enumPinType.Motion));

				// another host's events are its own, once the wrapper's thread has ended and starts again
				Host other = new Host();
				ACTiVideoServer.ACTiVideoServer otherServer = Connect(other, "127.0.0.34");
				Assert.Empty(other.Events<TIOPin>());
				Assert.True(Host.Pump(() => { AxnvUnifiedControl.RaiseDeviceInput("127.0.0.34", false, 0x01); return other.Events<TIOPin>().Count == 1; }));
				// The first host still holds its 8 pin events, four digital and four motion, so
				// the second server's input reached only its own host.
				Assert.Equal(8, host.Events<TIOPin>().Count);

				TDevice device = new TDevice(TDevice.enumDeviceUnit.Camera, TDevice.enumDeviceObject.IOBox);
				TTokenId input = server.CanBeUsedAsInput(1, 0, device, 0, "door", 0);
				Assert.Same(input, server.CanBeUsedAsInput(1, 0, device, 0, "door", 0));
				// Repeating the same arguments gives the same token, while changed arguments give
				// a new one.
				Assert.NotSame(input, server.CanBeUsedAsInput(1, 1, device, 0, "window", 0));
				server.Simulate(input, 0, enumPinType.Digital, enumPinState.Active);
				Assert.Same(input, host.Events<TIOPin>().Last().m_TokenId);

				// each server's event control is let go, whichever is disposed first
				otherServer.Dispose();
				other.Dispose();
				host.Take("127.0.0.33");
				server.Dispose();
				// With the other server already gone, disposing this one still disconnects its own
				// event control.
				Assert.Equal(new[] { "1: Disconnect()" }, host.Take("127.0.0.33"));
			}
		}

		[Fact]
		public void OutputsFollowActivate()
		{
			using (Host host = new Host())
			{
				ACTiVideoServer.ACTiVideoServer server = Connect(host, "127.0.0.35");
				TDevice device = new TDevice(TDevice.enumDeviceUnit.Camera, TDevice.enumDeviceObject.IOBox);
				TTokenId output = server.CanBeUsedAsOutput(new DeviceInfo { ID = 1 }, 0, device, 0, "siren", 0);
				Assert.True(server.IsInOutputControl(output));
				// Only the token returned by CanBeUsedAsOutput counts; one built by hand for this
				// server is not in control.
				Assert.False(server.IsInOutputControl(new TTokenId(server, "other", 1, device)));

				server.Activate(output, 0, enumPinState.Active, 0);
				server.Activate(output, 1, enumPinState.Active, 0);
				server.Activate(output, 1, enumPinState.Active, 0);
				server.Activate(output, 0, enumPinState.Inactive, 0);
				server.Activate(output, 64, enumPinState.Active, 0);
				// One Connect(0) comes before the outputs, and each DigitalOutput sets a single
				// one of its four arguments.
				Assert.Equal(new[] { "1: Connect(0)", "1: DigitalOutput(1, 0, 0, 0)", "1: DigitalOutput(0, 1, 0, 0)", "1: DigitalOutput(0, 1, 0, 0)", "1: DigitalOutput(0, 0, 0, 1)" },
					host.Take("127.0.0.35"));
				Assert.Single(host.Events<TIOControl>());
				// Five calls give three TIOPins events, which read the state of pins 0 and 1 after
				// each change.
				Assert.Equal(new[] { "True False", "True True", "False True" },
					host.Events<TIOPins>().Select(pins => pins.m_Pins[0] + " " + pins.m_Pins[1]));
				server.Dispose();
			}
		}
	}
}
