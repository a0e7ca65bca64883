// Stand-in for the EasyView host SDK (Zaltevo.EasyView.Enums), which the host program ships and which is not
// on these machines: only the enums and members that the ACTi drivers use. Names that differ between the
// driver parts for one meaning are aliases of one value.
using System;

namespace Zaltevo.EasyView.Enums
{
	public enum enumCamFocus { STOP, NEAR, FAR, AUTO }

	public enum enumCamIris { STOP, OPEN, CLOSE, AUTO, None = STOP, Open = OPEN, Close = CLOSE, Auto = AUTO }

	public enum enumCamDayNight { Day, Night, Off = Day, On = Night }

	public enum enumCamMenu { OSD, OPEN, CLOSE, ENTER, BACK, UP, DOWN, LEFT, RIGHT, Enter = ENTER }

	public enum enumCamPosition { Preset, Guard, Pattern, GoToPos = Guard, GOTO = Guard }

	public enum enumCamLimit { Left, Right }

	public enum enumPinState { Inactive, Active, FlashOutState, LOW = Inactive, Off = Inactive, HIGH = Active, On = Active, HighState = Active }

	public enum enumPinType { Digital, Motion }

	public enum enumDirection { Input, Output }

	public enum enumBoxStatus { Ok }

	public enum enumSequenceActions { }

	public enum enumPlayBackStates { Unknown, NotInit, Stopped, ForwardNormal, FastForward, Rewind, Paused, FrameByFrameForward, FrameByFrameBackwards, GoToStart, GoToEnd, SaveImage, SaveVideo, PB_Idle = NotInit }

	[Flags]
	public enum enumCameraFeatures { None = 0, PT = 2, Z = 4, Focus = 8, Iris = 16, CamMenu = 32, Day_Night_Auto = 64, BackLightComp = 128 }

	[Flags]
	public enum enumConnectionParms { Name = 1, Password = 4, IP = 8 }

	[Flags]
	public enum enumQualityFeatures { None = 0 }

	[Flags]
	public enum enumImageFeatures { None = 0 }

	[Flags]
	public enum enumPlayBackFeatures { Play = 1, Pause = 2, Rewind = 4, FastForward = 8, GoToStart = 16, GoToEnd = 32, Slide = 64, FBF = 128, ShowTimeStamp = 256, SaveImage = 512, SaveVideo = 1024, GetFileCopyProgress = 2048 }
}
