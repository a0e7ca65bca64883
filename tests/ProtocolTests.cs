/*
 * Checks the exact hex frames that ProtocolPelcoD and ProtocolERNA raise through
 * eventCommandUpdate for each camera call, with Frames gathering them in order. Turning off
 * parallel tests for the assembly keeps Host's console redirection and the static reachability
 * settings from overlapping between tests.
 */
using System;
using System.Collections.Generic;
using Xunit;
using Zaltevo.EasyView.Driver.CameraProcols;
using Zaltevo.EasyView.Enums;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zaltevo.EasyView.Driver.Tests
{
	public class ProtocolPelcoDTests
	{
		/// <summary>
		/// The address byte comes from the constructor argument, 1 here. The last byte is the low
		/// byte of the sum of the five bytes after FF: FF0100020A000D gives 01+00+02+0A+00 = 0D.
		/// </summary>
		private static List<string> Frames(Action<ProtocolPelcoD> Call)
		{
			ProtocolPelcoD protocol = new ProtocolPelcoD(1);
			List<string> frames = new List<string>();
			protocol.eventCommandUpdate += frames.Add;
			Call(protocol);
			return frames;
		}

		[Fact]
		public void PanTiltFramesAreHeard()
		{
			// The speed byte is the value divided by four, so 40 gives 0A and 8 gives 02.
			// PanTilt(0, 0) sends a frame with no motion bits.
			Assert.Equal(new[] { "FF0100020A000D", "FF010000000001" }, Frames(p => { p.PanTilt(40, 0); p.PanTilt(0, 0); }));
		}

		[Theory]
		[InlineData(-8, 0, "FF010004020007")]	// left
		[InlineData(0, 8, "FF01000800020B")]	// up
		[InlineData(0, -8, "FF010010000213")]	// down
		[InlineData(400, 0, "FF0100023F0042")]	// speed capped at 0x3F
		[InlineData(40, 8, "FF01000A0A0A1F")]	// diagonal: equal speeds
		public void PanTiltDirectionBitsAndSpeeds(int Pan, int Tilt, string Frame)
		{
			Assert.Equal(new[] { Frame }, Frames(p => p.PanTilt(Pan, Tilt)));
		}

		[Fact]
		public void LensFrames()
		{
			Assert.Equal(new[] { "FF010040000041" }, Frames(p => p.Zoom(-1)));
			Assert.Equal(new[] { "FF010100000002" }, Frames(p => p.Focus(enumCamFocus.NEAR)));
			Assert.Equal(new[] { "FF010080000081" }, Frames(p => p.Focus(enumCamFocus.FAR)));
			Assert.Equal(new[] { "FF010200000003" }, Frames(p => p.Iris(enumCamIris.OPEN)));
			Assert.Equal(new[] { "FF010400000005" }, Frames(p => p.Iris(enumCamIris.CLOSE)));
		}

		[Fact]
		public void AutoFocusAndAutoIrisAreNotKeptInLaterMoves()
		{
			Assert.Equal(new[] { "FF01002B00022E", "FF010002020005" }, Frames(p => { p.Focus(enumCamFocus.AUTO); p.PanTilt(8, 0); }));
			Assert.Equal(new[] { "FF01002D000230", "FF010020000021" }, Frames(p => { p.Iris(enumCamIris.AUTO); p.Zoom(1); }));
		}

		[Fact]
		public void PresetMenuAndBackLightFrames()
		{
			Assert.Equal(new[] { "FF01000700050D" }, Frames(p => p.Preset(enumCamPosition.Guard, 5)));
			Assert.Equal(new[] { "FF010005004D53" }, Frames(p => p.Menu(enumCamMenu.CLOSE)));
			// Menu UP and RIGHT go out as a full-speed tilt or pan at 0x3F, followed by a stop
			// frame.
			Assert.Equal(new[] { "FF010008003F48", "FF010000000001" }, Frames(p => p.Menu(enumCamMenu.UP)));
			Assert.Equal(new[] { "FF0100023F0042", "FF010000000001" }, Frames(p => p.Menu(enumCamMenu.RIGHT)));
			Assert.Equal(new[] { "FF010031000234" }, Frames(p => p.BackLight(false)));
		}
	}

	public class ProtocolERNATests
	{
		/// <summary>
		/// These frames start with 02 and have no FF. The last byte is the low byte of the sum of
		/// all the bytes before it: 020001010004 gives 02+00+01+01+00 = 04.
		/// </summary>
		private static List<string> Frames(Action<ProtocolERNA> Call, uint Cam = 1)
		{
			ProtocolERNA protocol = new ProtocolERNA(Cam);
			List<string> frames = new List<string>();
			protocol.eventCommandUpdate += frames.Add;
			Call(protocol);
			return frames;
		}

		[Theory]
		[InlineData(8, 0, "020001010004", "02000E020012")]		// right
		[InlineData(-8, 0, "020001020005", "02000E020012")]		// left
		[InlineData(0, 8, "020001040007", "02000E000212")]		// up
		[InlineData(0, -8, "02000108000B", "02000E000212")]		// down
		[InlineData(40, 8, "020001050008", "02000E0A0A24")]		// diagonal: equal speeds
		public void PanTiltDirectionBitsAndSpeeds(int Pan, int Tilt, string Direction, string Speed)
		{
			// Each move is two frames: a direction frame, then a speed frame with the pan speed
			// and then the tilt speed, scaled by four as in Pelco-D.
			Assert.Equal(new[] { Direction, Speed }, Frames(p => p.PanTilt(Pan, Tilt)));
		}

		[Fact]
		public void AddressIsZeroBased()
		{
			// Cam 5 becomes address 04 in the second byte.
			Assert.Equal(new[] { "020401000007", "02040E000014" }, Frames(p => p.PanTilt(0, 0), 5));
		}

		[Fact]
		public void LensFrames()
		{
			Assert.Equal(new[] { "020001100013", "020001000003" }, Frames(p => { p.Zoom(-1); p.Zoom(0); }));
			Assert.Equal(new[] { "020001400043" }, Frames(p => p.Focus(enumCamFocus.FAR)));
			Assert.Equal(new[] { "020001C000C3" }, Frames(p => p.Focus(enumCamFocus.AUTO)));
			Assert.Equal(new[] { "020001000104" }, Frames(p => p.Iris(enumCamIris.CLOSE)));
			Assert.Equal(new[] { "020001000306" }, Frames(p => p.Iris(enumCamIris.AUTO)));
		}

		[Fact]
		public void MenuAndDayFrames()
		{
			Assert.Equal(new[] { "0200028084" }, Frames(p => p.Menu(enumCamMenu.CLOSE)));
			Assert.Equal(new[] { "0200040006" }, Frames(p => p.Menu(enumCamMenu.BACK)));
			// Menu UP is a tilt up at speed 7D followed by a stop and a zero speed, four frames in
			// all.
			Assert.Equal(new[] { "020001040007", "02000E007D8D", "020001000003", "02000E000010" }, Frames(p => p.Menu(enumCamMenu.UP)));
			Assert.Equal(new[] { "0200027478" }, Frames(p => p.DayNight(enumCamDayNight.Day)));
		}
	}
}
