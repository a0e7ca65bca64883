// Stand-in for the EasyView host SDK (Zaltevo.EasyView.Driver), through which the host program loads and drives
// its device drivers; the host is not on these machines. Only the types that the ACTi drivers use, and only the
// interface members that the host's part (example/) calls through them.
using System;
using System.Net;
using System.Windows.Forms;
using Zaltevo.EasyView.Config;

namespace Zaltevo.EasyView.Driver
{
	public delegate void delegateDriver(TIOEvent IOEvent);

	public interface IDriver
	{
		void Connect(uint DeviceIdx, string Name, string Password, uint Priority, object[] Params);
		void Dispose();
	}

	public interface IDriverEvent
	{
		event delegateDriver eventDriver;
	}

	public interface IDriverStream
	{
		TTokenId CanBeUsedAsStream(uint Priority, object EVData, uint SeekCrit);
		void ShowStream(uint Cam, TTokenId token, Control control, CDeviceInfo DeviceInfo, int Left, int Top, int Right, int Bottom, uint msInControl);
		void StopStream(TTokenId token);
	}

	public interface IDriverCamera
	{
		TTokenId CanBeUsedAsCamera(DeviceInfo Cam, uint Priority, object EVData, uint SeekCrit);
	}

	public interface IDriverNVRCamera { }

	public interface IDriverInput { }

	public interface IDriverOutput { }

	public interface IDriverPlayback { }

	public interface IDriverNVRServer
	{
		bool GetCameraInfo(string IPAddr, out TCameraInfo[] CameraInfo);
	}

	public class TDevice
	{
		public enum enumDeviceUnit { Monitor, Camera, Cam, CamControl, Playback }
		public enum enumDeviceObject { None, Stream, Camera, Video, IOBox }

		public enumDeviceUnit m_Unit;
		public enumDeviceObject m_Object;

		public TDevice(enumDeviceUnit Unit, enumDeviceObject Object)
		{
			m_Unit = Unit;
			m_Object = Object;
		}
	}

	public class TTokenId
	{
		public IDriver m_Driver;
		public object m_DriverData;
		public uint m_Id;
		public TDevice m_Device;

		public TTokenId(IDriver Driver, object EVData, uint Id, TDevice Device)
		{
			m_Driver = Driver;
			m_DriverData = EVData;
			m_Id = Id;
			m_Device = Device;
		}
	}

	public class DeviceInfo
	{
		public uint ID;
		public string IPAddress = "";
	}

	public class TCameraInfo
	{
		public string m_IPAddress;
		public string m_Name;
		public int m_Id;
		public string m_UserName;
		public string m_Password;
		public bool m_VideoServer;
		public bool m_Audio;

		public TCameraInfo(string IPAddress, string Name, int Id, string UserName, string Password, bool VideoServer, bool Audio)
		{
			m_IPAddress = IPAddress;
			m_Name = Name;
			m_Id = Id;
			m_UserName = UserName;
			m_Password = Password;
			m_VideoServer = VideoServer;
			m_Audio = Audio;
		}
	}

	public class TStreamConfig
	{
		public enum enumMode { nw, Direct, SINGLE_MODE }
		public enum enumFormat { NTSC, PAL }

		public enumMode m_Mode;
		public enumFormat m_Format;
		public ushort m_Brightness;
		public ushort m_Contrast;
		public ushort m_Hue;
		public ushort m_Saturation;
		public uint m_BitRate;
		public ushort m_FrameRate;
		public uint m_Horizontal;
		public uint m_Vertical;
	}

	/// <summary>
	///		A driver event, handed to the host through IDriverEvent.eventDriver
	/// </summary>
	public abstract class TIOEvent
	{
		public TTokenId m_TokenId;

		protected TIOEvent(TTokenId TokenId)
		{
			m_TokenId = TokenId;
		}
	}

	public class TIOControl : TIOEvent
	{
		public object m_Data;
		public bool m_InControl;

		public TIOControl(TTokenId TokenId, object Data, bool InControl) : base(TokenId)
		{
			m_Data = Data;
			m_InControl = InControl;
		}
	}

	public class TIOPin : TIOEvent
	{
		public uint m_Pin;
		public Enums.enumPinType m_PinType;
		public Enums.enumPinState m_PinState;
		public int m_Value;

		public TIOPin(TTokenId TokenId, uint Pin, Enums.enumPinType PinType, Enums.enumPinState PinState, int Value) : base(TokenId)
		{
			m_Pin = Pin;
			m_PinType = PinType;
			m_PinState = PinState;
			m_Value = Value;
		}
	}

	public class TIOPins : TIOEvent
	{
		public Enums.enumDirection m_Direction;
		public int m_FirstPin;
		public bool[] m_Pins;
		public Enums.enumPinType m_PinType;

		public TIOPins(TTokenId TokenId, Enums.enumDirection Direction, int FirstPin, bool[] Pins, Enums.enumPinType PinType) : base(TokenId)
		{
			m_Direction = Direction;
			m_FirstPin = FirstPin;
			m_Pins = (bool[])Pins.Clone();
			m_PinType = PinType;
		}
	}

	public class TIOBoxStatus : TIOEvent
	{
		public Enums.enumBoxStatus m_Status;

		public TIOBoxStatus(TTokenId TokenId, Enums.enumBoxStatus Status) : base(TokenId)
		{
			m_Status = Status;
		}
	}
}
