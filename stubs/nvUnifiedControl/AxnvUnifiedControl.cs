// Stand-in for ACTi's nvUnifiedControl ActiveX (AxnvUnifiedControlLib), the Windows COM renderer and device client
// that the ACTi drivers drive; it is not on these machines. A plain WinForms control: it keeps the connection, play,
// PTZ and play-position state that the drivers read back, raises the control's events after the call that causes
// them (on the thread that made the control), writes one line to standard output for each call that reaches the
// device, and paints its MediaSource. It decodes and renders no video and holds no recordings: a play position is
// known once SetCurrentTime sets it. RaiseDeviceInput stands in for a device's digital inputs and motion detection,
// SetDeviceReachable for a device that does not answer. As the apartment-threaded ActiveX, it refuses a call that
// reaches the device from a thread that is neither the one that made it nor a single-threaded apartment (a timer's
// thread-pool thread), and DisablePTZ while disconnected or with PTZ not enabled.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace AxnvUnifiedControlLib
{
	public enum CTRL_CONTENT_STATUS { CTRL_CONTENT_STATUS_IDLE = 0 }
	public enum CTRL_NETWORK_STATUS { CTRL_NETWORK_STATUS_OFF = 0 }
	public enum CtrlMediaType { CTRL_MEDIA_TYPE_ASE = 4 }
	public enum CtrlConnectionType { CTRL_CONNECT_TYPE_ASE = 2 }
	public enum CtrlPlayRate { CTRL_PLAY_RATE_1X = 1, CTRL_PLAY_RATE_2X = 2 }
	public enum CtrlPlayDirection { CTRL_PLAY_FORWARD = 0, CTRL_PLAY_BACKWARD = 1 }
	public enum CtrlRecordType { CTRL_TYPE_NORMAL = 0 }

	public class _DnvUnifiedControlEvents_OnConnectEvent { }
	public class _DnvUnifiedControlEvents_OnPlayEvent { public int nID; }
	public class _DnvUnifiedControlEvents_OnDIEventEvent { public int nDI; }
	public class _DnvUnifiedControlEvents_OnDIEventEndEvent { }
	public class _DnvUnifiedControlEvents_OnMDEventStartEvent { public int nMD; }
	public class _DnvUnifiedControlEvents_OnMDEventEndEvent { }
	public class _DnvUnifiedControlEvents_OnSaveImageEvent { public string fileName; public bool successful; }
	public class _DnvUnifiedControlEvents_OnTimeCodeEvent { public string szTimeCode; }

	public delegate void _DnvUnifiedControlEvents_OnConnectEventHandler(object sender, _DnvUnifiedControlEvents_OnConnectEvent e);
	public delegate void _DnvUnifiedControlEvents_OnPlayEventHandler(object sender, _DnvUnifiedControlEvents_OnPlayEvent e);
	public delegate void _DnvUnifiedControlEvents_OnDIEventEventHandler(object sender, _DnvUnifiedControlEvents_OnDIEventEvent e);
	public delegate void _DnvUnifiedControlEvents_OnDIEventEndEventHandler(object sender, _DnvUnifiedControlEvents_OnDIEventEndEvent e);
	public delegate void _DnvUnifiedControlEvents_OnMDEventStartEventHandler(object sender, _DnvUnifiedControlEvents_OnMDEventStartEvent e);
	public delegate void _DnvUnifiedControlEvents_OnMDEventEndEventHandler(object sender, _DnvUnifiedControlEvents_OnMDEventEndEvent e);
	public delegate void _DnvUnifiedControlEvents_OnSaveImageEventHandler(object sender, _DnvUnifiedControlEvents_OnSaveImageEvent e);
	public delegate void _DnvUnifiedControlEvents_OnTimeCodeEventHandler(object sender, _DnvUnifiedControlEvents_OnTimeCodeEvent e);

	public class AxnvUnifiedControl : Control
	{
		private static readonly List<AxnvUnifiedControl> m_Controls = new List<AxnvUnifiedControl>();
		private static readonly List<string> m_Unreachable = new List<string>();
		private static readonly DateTime m_TimeOrigin = new DateTime(1970, 1, 1);

		private string m_MediaSource = "";
		private bool m_DigitalInputEnabled;
		private bool m_MotionDetectionEnabled;
		private bool m_PositionSet;
		private DateTime m_Position;
		private DateTime m_PositionSince;
		private int m_PlayRate = (int)CtrlPlayRate.CTRL_PLAY_RATE_1X;
		private short m_PlayDirection = (short)CtrlPlayDirection.CTRL_PLAY_FORWARD;
		private System.Threading.Timer m_TimeCodeTimer;
		private readonly System.Threading.Thread m_Thread = System.Threading.Thread.CurrentThread;

		public event _DnvUnifiedControlEvents_OnConnectEventHandler OnConnect;
		public event _DnvUnifiedControlEvents_OnPlayEventHandler OnPlay;
		public event _DnvUnifiedControlEvents_OnDIEventEventHandler OnDIEvent;
		public event _DnvUnifiedControlEvents_OnDIEventEndEventHandler OnDIEventEnd;
		public event _DnvUnifiedControlEvents_OnMDEventStartEventHandler OnMDEventStart;
		public event _DnvUnifiedControlEvents_OnMDEventEndEventHandler OnMDEventEnd;
		public event _DnvUnifiedControlEvents_OnSaveImageEventHandler OnSaveImage;
		public event _DnvUnifiedControlEvents_OnTimeCodeEventHandler OnTimeCode;

		public AxnvUnifiedControl()
		{
			// Events are raised through this control's window, on the thread that made it, as the ActiveX does
			IntPtr handle = Handle;
			lock (m_Controls)
			{
				m_Controls.Add(this);
			}
		}

		public int ID { get; set; }
		public int MediaType { get; set; }
		public int MediaChannel { get; set; }
		public string MediaSource { get { return m_MediaSource; } set { m_MediaSource = value; Invalidate(); } }
		public string MediaUsername { get; set; }
		public string MediaPassword { get; set; }
		public string MulticastIP { get; set; }
		public int HttpPort { get; set; }
		public int RegisterPort { get; set; }
		public int ControlPort { get; set; }
		public int StreamingPort { get; set; }
		public int MulticastPort { get; set; }
		public int StretchToFit { get; set; }
		public int AutoReconnect { get; set; }
		public int CodecType { get; set; }
		public int RecordType { get; set; }
		public int DigitalInputInterval { get; set; }
		public int MotionDetectionInterval { get; set; }
		public int MotionDetectionAlertDuration { get; set; }
		public bool EnableASE { get; set; }
		public string ASEMediaSource { get; set; }
		public string ASEMediaUserName { get; set; }
		public string ASEMediaPassword { get; set; }
		public int ASEControlPort { get; set; }
		public int ASEStreamingPort { get; set; }
		public string Vendor { get; set; }
		public string Protocol { get; set; }
		public string PTZFile { get; set; }
		public int AddressID { get; set; }
		public string Parity { get; set; }
		public int BaudRate { get; set; }
		public int PTZPanSpeed { get; set; }
		public int PTZTiltSpeed { get; set; }
		public int Brightness { get; set; } = 50;
		public int Contrast { get; set; } = 50;
		public int Hue { get; set; } = 50;
		public int Saturation { get; set; } = 50;
		public int BitRate { get; set; } = 7;
		public int Fps { get; set; } = 30;
		public int Resolution { get; set; } = 0;

		public int NetworkStatus { get; private set; }
		public int ContentStatus { get; private set; }
		public int PTZStatus { get; private set; }

		/// <summary>
		///		The device side: a digital-input (Motion false) or motion change (Motion true) of the device at
		///		MediaSource, a start with its bit mask or, with Mask 0, an end. It reaches the connected controls of
		///		that MediaSource that have the input enabled.
		/// </summary>
		public static void RaiseDeviceInput(string MediaSource, bool Motion, int Mask)
		{
			List<AxnvUnifiedControl> receivers;
			lock (m_Controls)
			{
				receivers = m_Controls.FindAll(ctrl => ctrl.MediaSource == MediaSource && ctrl.NetworkStatus > 0
					&& (Motion ? ctrl.m_MotionDetectionEnabled : ctrl.m_DigitalInputEnabled));
			}
			foreach (AxnvUnifiedControl ctrl in receivers)
			{
				if (Motion && Mask != 0 && ctrl.OnMDEventStart != null)
					ctrl.OnMDEventStart(ctrl, new _DnvUnifiedControlEvents_OnMDEventStartEvent { nMD = Mask });
				else if (Motion && Mask == 0 && ctrl.OnMDEventEnd != null)
					ctrl.OnMDEventEnd(ctrl, new _DnvUnifiedControlEvents_OnMDEventEndEvent());
				else if (!Motion && Mask != 0 && ctrl.OnDIEvent != null)
					ctrl.OnDIEvent(ctrl, new _DnvUnifiedControlEvents_OnDIEventEvent { nDI = Mask });
				else if (!Motion && Mask == 0 && ctrl.OnDIEventEnd != null)
					ctrl.OnDIEventEnd(ctrl, new _DnvUnifiedControlEvents_OnDIEventEndEvent());
			}
		}

		/// <summary>The device side: the device at MediaSource answers (true) or not (false); a Connect to it then fails</summary>
		public static void SetDeviceReachable(string MediaSource, bool Reachable)
		{
			lock (m_Unreachable)
			{
				m_Unreachable.Remove(MediaSource);
				if (!Reachable)
					m_Unreachable.Add(MediaSource);
			}
		}

		public object GetOcx()
		{
			return IsDisposed ? null : this;
		}

		public void DisplayTitleBar(int Show) { }
		public void StartStream() { }
		public void SyncMDInfoFromDevice() { }
		public void EnableDigitalInput() { m_DigitalInputEnabled = true; }
		public void DisableDigitalInput() { m_DigitalInputEnabled = false; }
		public void EnableMotionDetection() { m_MotionDetectionEnabled = true; }
		public void DisableMotionDetection() { m_MotionDetectionEnabled = false; }
		public void EnablePTZ() { PTZStatus = 1; }
		public void DisablePTZ()
		{
			if (NetworkStatus <= 0 || PTZStatus <= 0)
				throw new InvalidOperationException("DisablePTZ: PTZ is not enabled on a connected device");
			PTZStatus = 0;
		}

		public void Connect(int ConnectionType)
		{
			Device("Connect(" + ConnectionType + ")");
			lock (m_Unreachable)
			{
				NetworkStatus = m_Unreachable.Contains(MediaSource) ? 0 : 1;
			}
			m_PositionSet = false;
			Raise(() => OnConnect, (handler) => handler(this, new _DnvUnifiedControlEvents_OnConnectEvent()));
		}

		public void Disconnect()
		{
			Device("Disconnect()");
			SetContentStatus(0);
			NetworkStatus = 0;
		}

		public void Play()
		{
			Device("Play()");
			if (NetworkStatus <= 0)
				return;
			SetContentStatus(1);
			Raise(() => OnPlay, (handler) => handler(this, new _DnvUnifiedControlEvents_OnPlayEvent { nID = ID }));
		}

		public void Pause()
		{
			Device("Pause()");
			if (ContentStatus > 0)
				SetContentStatus(2);
		}

		public void Stop()
		{
			Device("Stop()");
			SetContentStatus(0);
		}

		public void StopStream()
		{
			SetContentStatus(0);
		}

		public void SetCurrentTime(int Seconds)
		{
			Device("SetCurrentTime(" + Seconds + ")");
			m_Position = m_TimeOrigin.AddSeconds(Seconds);
			m_PositionSince = DateTime.UtcNow;
			m_PositionSet = true;
			SetContentStatus(ContentStatus);
		}

		public void SetPlayRate(int Rate)
		{
			Device("SetPlayRate(" + Rate + ")");
			FixPosition();
			m_PlayRate = Rate;
		}

		public void SetPlayDirection(short Direction)
		{
			Device("SetPlayDirection(" + Direction + ")");
			FixPosition();
			m_PlayDirection = Direction;
		}

		public void PlayByFrame(short Forward)
		{
			Device("PlayByFrame(" + Forward + ")");
			FixPosition();
			m_Position = m_Position.AddSeconds((Forward != 0 ? 1.0 : -1.0) / Math.Max(Fps, 1));
			SendTimeCode();
		}

		public void SnapShot(int Format, string FileName, int Left, int Top, int Right, int Bottom)
		{
			Device("SnapShot(" + Format + ", " + FileName + ")");
			bool successful = true;
			try
			{
				using (Bitmap image = new Bitmap(Math.Max(Width, 1), Math.Max(Height, 1)))
				{
					image.Save(FileName, ImageFormat.Jpeg);
				}
			}
			catch
			{
				successful = false;
			}
			Raise(() => OnSaveImage, (handler) => handler(this, new _DnvUnifiedControlEvents_OnSaveImageEvent { fileName = FileName, successful = successful }));
		}

		public void StartRecord(string FileName) { Device("StartRecord(" + FileName + ")"); }
		public void StopRecord() { Device("StopRecord()"); }
		public void SendPTZCommand(string Command) { Device("SendPTZCommand(" + Command + ")"); }
		public void PTZMove(string Action) { Device("PTZMove(" + Action + ")"); }
		public void PTZZoom(string Action) { Device("PTZZoom(" + Action + ")"); }
		public void PTZFocus(string Action) { Device("PTZFocus(" + Action + ")"); }
		public void PTZIris(string Action) { Device("PTZIris(" + Action + ")"); }
		public void PTZOSD(string Action) { Device("PTZOSD(" + Action + ")"); }
		public void PTZBLC(string Action) { Device("PTZBLC(" + Action + ")"); }
		public void PTZDayNight(string Action) { Device("PTZDayNight(" + Action + ")"); }
		public void PTZPreset(string Action, short Preset) { Device("PTZPreset(" + Action + ", " + Preset + ")"); }

		public void DigitalOutput(short Out1, short Out2, short Out3, short Out4)
		{
			Device("DigitalOutput(" + Out1 + ", " + Out2 + ", " + Out3 + ", " + Out4 + ")");
		}

		private void Device(string Call)
		{
			System.Threading.Thread caller = System.Threading.Thread.CurrentThread;
			if (caller != m_Thread && caller.GetApartmentState() != System.Threading.ApartmentState.STA)
				throw new InvalidOperationException("nvUnifiedControl " + MediaSource + ": " + Call + " from another apartment's thread");
			Console.WriteLine("nvUnifiedControl " + MediaSource + " #" + ID + ": " + Call);
		}

		private void Raise<T>(Func<T> Handler, Action<T> Call) where T : class
		{
			try
			{
				BeginInvoke((MethodInvoker)delegate
				{
					T handler = Handler();
					try
					{
						if (handler != null && !IsDisposed)
							Call(handler);
					}
					catch (Exception ex)
					{
						// what a handler throws reaches the program's unhandled-exception handling, as on Windows
						Application.OnThreadException(ex);
					}
				});
			}
			catch (InvalidOperationException)
			{
				// disposed
			}
		}

		private DateTime CurrentPosition()
		{
			if (ContentStatus != 1)
				return m_Position;
			double seconds = (DateTime.UtcNow - m_PositionSince).TotalSeconds * m_PlayRate;
			return m_Position.AddSeconds(m_PlayDirection == (short)CtrlPlayDirection.CTRL_PLAY_BACKWARD ? -seconds : seconds);
		}

		private void FixPosition()
		{
			m_Position = CurrentPosition();
			m_PositionSince = DateTime.UtcNow;
		}

		private void SetContentStatus(int Status)
		{
			FixPosition();
			ContentStatus = Status;
			if (m_TimeCodeTimer != null)
				m_TimeCodeTimer.Dispose();
			m_TimeCodeTimer = null;
			if (Status == 1 && m_PositionSet)
				m_TimeCodeTimer = new System.Threading.Timer((state) => SendTimeCode(), null, 0, 200);
		}

		private void SendTimeCode()
		{
			if (!m_PositionSet)
				return;
			string timeCode = CurrentPosition().ToString("yyyy-MM-dd HH:mm:ss.fff");
			Raise(() => OnTimeCode, (handler) => handler(this, new _DnvUnifiedControlEvents_OnTimeCodeEvent { szTimeCode = timeCode }));
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.Clear(Color.Black);
			e.Graphics.DrawString(MediaSource ?? "", Font, Brushes.White, 4, 4);
		}

		protected override void Dispose(bool disposing)
		{
			lock (m_Controls)
			{
				m_Controls.Remove(this);
			}
			if (m_TimeCodeTimer != null)
				m_TimeCodeTimer.Dispose();
			m_TimeCodeTimer = null;
			base.Dispose(disposing);
		}
	}
}
