/*
 * Shows a network camera's video stream inside a Windows Forms parent through an ActiveX unified
 * control, and drives that camera's pan-tilt-zoom head. StartStream sets the connection
 * properties, connects and starts playback. The control's OnPlay event then marks the stream as
 * connected and carries out any PTZ connection or go-to-preset request that arrived before
 * playback began. ConnectPTZ enables PTZ on the control and creates a ProtocolERNA object; each
 * command string that object raises is sent through the control. StopStream and Dispose tear
 * things down in the order PTZ, playback, then network.
 */
using System;
using System.Windows.Forms;
using System.Net;
using Zaltevo.EasyView.Enums;
using AxnvUnifiedControlLib;
using System.Drawing;
using Zaltevo.EasyView.Driver.CameraProcols;

namespace Zaltevo.EasyView.Driver.ACTiVideoServer
{
    public class CACTiMediaControl
    {
        #region Private Data

        /// <summary>
        /// Holds the network connection, playback state and PTZ link; every public member reads or
        /// drives this control.
        /// </summary>
        private AxnvUnifiedControlLib.AxnvUnifiedControl m_ActiCtrl;
        private string m_Name;
        private string m_Password;
        private IPEndPoint m_TargetEP;
        public string m_HostName;

        /// <summary>
        /// Set true only in OnPlay, once ContentStatus is positive, and cleared by StartStream and
        /// StopStream; ConnectPTZ and Preset defer their work while it is false.
        /// </summary>
        private bool m_Connected;

        public TTokenId m_CameraToken;
        /// <summary>
        /// Taken from the endpoint's address in the constructor.
        /// </summary>
        public IPAddress m_CameraIpAddr;
        private TStreamConfig m_StreamConfig = new TStreamConfig();
		private ProtocolERNA m_Protocol;
		/// <summary>
		/// Camera number passed to StartStream, used as the control ID, the PTZ address ID and the
		/// protocol's constructor argument.
		/// </summary>
		private uint m_PTZCamera;
        /// <summary>
        /// Set when ConnectPTZ runs before playback; OnPlay calls ConnectPTZ again and then clears
        /// it.
        /// </summary>
        private bool m_PendingConnectPTZ;
        /// <summary>
        /// Preset number saved by a GoToPos request made before playback; zero means no pending
        /// preset, so preset 0 cannot be deferred.
        /// </summary>
        private uint m_PendingPreset;
		
        #endregion

		public Rectangle Bounds { get { return m_ActiCtrl.Bounds;}}

        #region Stream & Snapshot
        /// <summary>
        /// Creates the control and subscribes to OnPlay before any connection is made, so the first
        /// play event is not missed; nothing connects until StartStream.
        /// </summary>
        public CACTiMediaControl(Control Parent, string Name, string Password, IPEndPoint TargetEP, string HostName)
        {
            m_ActiCtrl = new AxnvUnifiedControlLib.AxnvUnifiedControl();
            m_ActiCtrl.Parent = Parent;
            m_ActiCtrl.OnPlay += new _DnvUnifiedControlEvents_OnPlayEventHandler(OnPlay);
            m_Name = Name;
            m_Password = Password;
            m_TargetEP = TargetEP;
            m_CameraIpAddr = m_TargetEP.Address;
            m_HostName = HostName;
        }

		/// <summary>
		/// Converts edge coordinates to a width and height, e.g. Left 10 and Right 330 give a width
		/// of 320.
		/// </summary>
		public void SetLocation(int Left, int Top, int Right, int Bottom)
		{
			m_ActiCtrl.SetBounds(Left, Top, Right - Left, Bottom - Top);
		}
        /// <summary>
        /// Discards its text, though callers still build the strings and so read the control's
        /// status properties.
        /// </summary>
        private void MyDebug(string str)
        {
        }

		public void StartStream(Control Parent, uint PTZCamera)
        {
            MyDebug("ACTi StartStream started, NetworkStatus=" + m_ActiCtrl.NetworkStatus.ToString() + ", ContentStatus=" + m_ActiCtrl.ContentStatus.ToString());
			// Cleared here so that PTZ and preset requests made between now and OnPlay are
			// deferred rather than sent.
			m_Connected = false;
			m_PTZCamera = PTZCamera;
            m_ActiCtrl.Parent = Parent;
            m_ActiCtrl.ID = (int)m_PTZCamera;
            m_ActiCtrl.MediaType = 1;   // TCP/IP type
            m_ActiCtrl.MediaSource = m_HostName; // Need this for multi-channel
            m_ActiCtrl.MediaUsername = m_Name;
            m_ActiCtrl.MediaPassword = m_Password;
            m_ActiCtrl.MulticastIP = "";
            m_ActiCtrl.HttpPort = 80;   // Control port
            m_ActiCtrl.RegisterPort = 6000;   // External connection port
            m_ActiCtrl.ControlPort = 6001;   // Internal connection port
            m_ActiCtrl.StreamingPort = 6002; // TCP/IP port
            m_ActiCtrl.MulticastPort = 5000;
            m_ActiCtrl.StretchToFit = 1;
            m_ActiCtrl.AutoReconnect = 1;

            m_ActiCtrl.DisplayTitleBar(0);

            // A non-positive NetworkStatus after Connect counts as failure; the exception is
            // thrown before Play, and m_Connected stays false.
            m_ActiCtrl.Connect(0);
            if (m_ActiCtrl.NetworkStatus <= 0)
            {
                throw new System.Exception("Stream connect failed");
            }

			// The stream only counts as connected once OnPlay fires with a positive ContentStatus.
			m_ActiCtrl.Play();
        }

        public void StopStream()
        {
            MyDebug("ACTi StopStream started, NetworkStatus=" + m_ActiCtrl.NetworkStatus.ToString() + ", ContentStatus=" + m_ActiCtrl.ContentStatus.ToString());

            // PTZ is shut first, while the link is still up, because DisconnectPTZ may send a menu
            // command through the control.
            DisconnectPTZ();
            if (m_ActiCtrl.ContentStatus > 0)
            {
                m_ActiCtrl.Stop();
            }
            if (m_ActiCtrl.NetworkStatus > 0)
            {
                m_ActiCtrl.Disconnect();
            }
			m_Connected = false;

            MyDebug("ACTi StopStream done, NetworkStatus=" + m_ActiCtrl.NetworkStatus.ToString() + ", ContentStatus=" + m_ActiCtrl.ContentStatus.ToString());
        }

        public void SetStreamConfig(TStreamConfig Config)
        {
			MyDebug("ACTiCtrl SetStreamConfig:");
            // The stored config is only logged here; nothing in this class pushes it to the
            // control.
            m_StreamConfig = Config;
            MyDebug("  BitRate=" + m_StreamConfig.m_BitRate + ", FrameRate=" + m_StreamConfig.m_FrameRate + ", Resolution=" + m_StreamConfig.m_Horizontal + "x" + m_StreamConfig.m_Vertical);
        }

        public TStreamConfig GetStreamConfig()
        {
			MyDebug("ACTiCtrl GetStreamConfig:");
            // Brightness and hue on the control's 0–100 scale become 0–255, so 50 gives 12750/100
            // = 127 after integer division; contrast and saturation become 0–127, so 50 gives 63.
            m_StreamConfig.m_Mode = TStreamConfig.enumMode.Direct;
            m_StreamConfig.m_Brightness = (ushort)(m_ActiCtrl.Brightness * Byte.MaxValue / 100);
            m_StreamConfig.m_Contrast = (ushort)(m_ActiCtrl.Contrast * 127 / 100);
            m_StreamConfig.m_Hue = (ushort)(m_ActiCtrl.Hue * Byte.MaxValue / 100);
            m_StreamConfig.m_Saturation = (ushort)(m_ActiCtrl.Saturation * 127 / 100);
            // Maps the control's bitrate index to kbps; indices 10, 11 and 12 all give 2048, and
            // any unlisted index gives 16.
            switch (m_ActiCtrl.BitRate)
            {
                case 0:     // 28kbps
                    m_StreamConfig.m_BitRate = 28;
                    break;
                case 1:     // 56kbps
                    m_StreamConfig.m_BitRate = 56;
                    break;
                case 2:     // 128kbps
                    m_StreamConfig.m_BitRate = 128;
                    break;
                case 3:     // 256kbps
                    m_StreamConfig.m_BitRate = 256;
                    break;
                case 4:     // 384kbps
                    m_StreamConfig.m_BitRate = 384;
                    break;
                case 5:     // 512kbps
                    m_StreamConfig.m_BitRate = 512;
                    break;
                case 6:     // 768kbps
                    m_StreamConfig.m_BitRate = 768;
                    break;
                case 7:     // 1024kbps
                    m_StreamConfig.m_BitRate = 1024;
                    break;
                case 8:     // 1228kbps
                    m_StreamConfig.m_BitRate = 1228;
                    break;
                case 9:     // 1536kbps
                    m_StreamConfig.m_BitRate = 1536;
                    break;
                case 10:     // 2M
                    m_StreamConfig.m_BitRate = 2048;
                    break;
                case 11:     // 5M
                    m_StreamConfig.m_BitRate = 2048;
                    break;
                case 12:     // 10M
                    m_StreamConfig.m_BitRate = 2048;
                    break;
                default:    // 16kbps
                    m_StreamConfig.m_BitRate = 16;
                    break;
            }
            m_StreamConfig.m_FrameRate = (ushort)m_ActiCtrl.Fps;
            // Maps the resolution index to a video format and frame size; any unlisted index falls
            // back to full-size PAL, 720 x 576.
            switch (m_ActiCtrl.Resolution)
            {
                case 0:     // Full size NTSC
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.NTSC;
                    m_StreamConfig.m_Horizontal = 720;   // 720 x 480
                    m_StreamConfig.m_Vertical = 480;
                    break;
                case 1:     // Half size NTSC
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.NTSC;
                    m_StreamConfig.m_Horizontal = 352;   // 352 x 240
                    m_StreamConfig.m_Vertical = 240;
                    break;
                case 2:     // Quarter size NTSC
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.NTSC;
                    m_StreamConfig.m_Horizontal = 160;   // 160 x 120
                    m_StreamConfig.m_Vertical = 120;
                    break;
                case 3:     // Full size PAL
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.PAL;
                    m_StreamConfig.m_Horizontal = 720;   // 720 x 576
                    m_StreamConfig.m_Vertical = 576;
                    break;
                case 4:     // Half size PAL
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.PAL;
                    m_StreamConfig.m_Horizontal = 352;   // 352 x 288
                    m_StreamConfig.m_Vertical = 288;
                    break;
                case 5:     // Quarter size PAL
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.PAL;
                    m_StreamConfig.m_Horizontal = 176;   // 176 x 144
                    m_StreamConfig.m_Vertical = 144;
                    break;
                default:    // Full size PAL
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.PAL;
                    m_StreamConfig.m_Horizontal = 720;   // 720 x 576
                    m_StreamConfig.m_Vertical = 576;
                    break;
            }
			MyDebug("  BitRate=" + m_StreamConfig.m_BitRate + ", FrameRate=" + m_StreamConfig.m_FrameRate + ", Resolution=" + m_StreamConfig.m_Horizontal + "x" + m_StreamConfig.m_Vertical);

            return m_StreamConfig;
        }
        #endregion

		#region PTZ
		public void ConnectPTZ()
		{
			MyDebug("ACTiCtrl ConnectPTZ started");

			// PTZ can only be enabled on a playing stream; otherwise the request is remembered and
			// OnPlay repeats it.
			if(m_Connected)
			{
				m_ActiCtrl.Vendor = "Zaltevo";
				m_ActiCtrl.Protocol = "ERNA";
                m_ActiCtrl.PTZFile = Application.StartupPath + @"\ACTi CAM-6500_Pelco-D.ptz";
				m_ActiCtrl.AddressID = (int)m_PTZCamera;	// Sensor ID in COM port
				m_ActiCtrl.Parity = "N81";
                m_ActiCtrl.BaudRate = 2400;
                // Any failure is swallowed. If EnablePTZ throws, no new protocol is created and
                // m_Protocol keeps its earlier value, which is null on the first call, so the PTZ
                // methods below do nothing.
                try
                {
                    m_ActiCtrl.EnablePTZ();

                    // Each successful call creates a fresh protocol object and subscribes to its
                    // command event.
                    m_Protocol = new ProtocolERNA(m_PTZCamera);
                    m_Protocol.eventCommandUpdate += new ProtocolERNA.delegateCommandUpdate(m_Protocol_eventCommandUpdate);
                }
                catch { }
			}
			else
			{
				m_PendingConnectPTZ = true;
			}

			MyDebug("ACTiCtrl ConnectPTZ done");
		}

		/// <summary>
		/// Forwards each command string built by the protocol to the camera through the control.
		/// </summary>
		void m_Protocol_eventCommandUpdate(string Cmd)
		{
			m_ActiCtrl.SendPTZCommand(Cmd);
		}


		public void DisconnectPTZ()
		{
			MyDebug("ACTiCtrl DisconnectPTZ started");
            // Sends the menu Enter command before disabling PTZ; m_Protocol is left set, but later
            // PTZ calls stop at the PTZStatus check.
            if (m_ActiCtrl.PTZStatus > 0)
            {
                Menu(enumCamMenu.Enter);   
                m_ActiCtrl.DisablePTZ();
            }
			MyDebug("ACTiCtrl DisconnectPTZ done");
		}

		public void PanTilt(int Pan, int Tilt)
		{
            // Same guard as the other PTZ methods: it needs both a protocol object and an active
            // PTZ link on the control, or the call is silently dropped.
            if (m_Protocol == null || m_ActiCtrl.PTZStatus <= 0) return;

            m_Protocol.PanTilt(Pan, Tilt);
		}

		public void Zoom(int Zoom)
		{
            if (m_Protocol == null || m_ActiCtrl.PTZStatus <= 0) return;

            m_Protocol.Zoom(Zoom);
		}

		public void Focus(enumCamFocus Focus)
		{
            if (m_Protocol == null || m_ActiCtrl.PTZStatus <= 0) return;

            m_Protocol.Focus(Focus);
		}

	    public void Iris(enumCamIris Iris)
		{
            if (m_Protocol == null || m_ActiCtrl.PTZStatus <= 0) return;

            m_Protocol.Iris(Iris);
		}

		/// <summary>
		/// Before playback, only GoToPos is kept, and a later request overwrites an earlier one;
		/// set and clear requests made then are dropped.
		/// </summary>
		public void Preset(enumCamPosition CamPosition, uint Pos)
		{
			if (m_Connected)
			{
                if (m_Protocol == null || m_ActiCtrl.PTZStatus <= 0) return;

                m_Protocol.Preset(CamPosition, Pos);
			}
			else if (CamPosition == enumCamPosition.GoToPos)
			{
				m_PendingPreset = Pos;
			}
		}

		public void AutoPan(uint Speed)
		{
            if (m_Protocol == null || m_ActiCtrl.PTZStatus <= 0) return;

            // The speed is cut to a byte, so 300 is sent as 44.
            m_Protocol.AutoPan((byte)Speed);
		}
		
		public void AutoPan(enumCamLimit Limit)
		{
            if (m_Protocol == null || m_ActiCtrl.PTZStatus <= 0) return;

            m_Protocol.SetLimit(Limit);
		}
		
		public void DayNight(enumCamDayNight DNA)
		{
            if (m_Protocol == null || m_ActiCtrl.PTZStatus <= 0) return;

            m_Protocol.DayNight(DNA);
		}

		public void BackLight(bool OnOff)
		{
            if (m_Protocol == null || m_ActiCtrl.PTZStatus <= 0) return;

            m_Protocol.BackLight(OnOff);
		}

        public void Menu(enumCamMenu MenuItem)
        {
            if (m_Protocol == null || m_ActiCtrl.PTZStatus <= 0) return;

            m_Protocol.Menu(MenuItem);
        }

		/// <summary>
		/// Only pins 0 and 1 are handled. A high state on pin 0 raises the first output and on pin
		/// 1 the second. Flash-out ignores the pin and sets the fourth argument. Other states do
		/// nothing.
		/// </summary>
		public void Aux(uint Pin, enumPinState state)
		{
			if (Pin > 1) return;

			short Pin1 = (short)(Pin+1);

			switch (state)
			{
				case enumPinState.FlashOutState:
					m_ActiCtrl.DigitalOutput(0, 0, 0, 1);
					break;
				case enumPinState.HighState:
					switch (Pin1)
					{
						case 1: m_ActiCtrl.DigitalOutput(1, 0, 0, 0); break;
						case 2: m_ActiCtrl.DigitalOutput(0, 1, 0, 0); break;
					}
					break;
			}
		}
		#endregion

		/// <summary>
		/// Tears down in the same order as StopStream, without the menu command, and ignores any
		/// exception; the control is disposed, so this object cannot be reused.
		/// </summary>
		public void Dispose()
		{
			MyDebug("ACTiCtrl Dispose");
			try
			{
				if (m_ActiCtrl.PTZStatus > 0)
				{
					m_ActiCtrl.DisablePTZ();
				}
				if (m_ActiCtrl.ContentStatus > 0)
				{
					m_ActiCtrl.Stop();
				}
				if (m_ActiCtrl.NetworkStatus > 0)
				{
					m_ActiCtrl.Disconnect();
				}
				m_ActiCtrl.Dispose();
			}
			catch
			{
				// will throw when diconnected
			}
        }

        /// <summary>
        /// Playback becoming active is the point at which the stream counts as connected and
        /// deferred PTZ work is replayed.
        /// </summary>
        private void OnPlay(object sender, _DnvUnifiedControlEvents_OnPlayEvent e)
        {
            MyDebug("ACTiCtrl OnPlay: nID=" + e.nID + ", ContentStatus=" + m_ActiCtrl.ContentStatus.ToString());

			try
			{
				if (m_ActiCtrl.ContentStatus > 0)
				{
					m_Connected = true;
					if (m_PendingConnectPTZ)
					{
						ConnectPTZ();
					}
					m_PendingConnectPTZ = false;
                    // The saved preset is sent only if PTZ came up. It is cleared either way, so
                    // it is tried only once.
                    if (m_PendingPreset > 0 && m_Protocol != null && m_ActiCtrl.PTZStatus > 0)
                    {
                        m_Protocol.Preset(enumCamPosition.GoToPos, m_PendingPreset);
                    }
                    m_PendingPreset = 0;
				}
            }
            catch
            {
                // will throw when contentstatus is negative
            }
        }
    }
}
