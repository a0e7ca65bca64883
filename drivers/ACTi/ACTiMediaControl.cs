/*
 * Wraps an AxnvUnifiedControl ActiveX control that shows one camera's network stream and drives
 * its pan, tilt and zoom. The constructor creates the control, hooks OnPlay and stores the
 * credentials and target. StartStream configures and connects the control, and the OnPlay callback
 * marks the instance connected once content is playing. A ConnectPTZ call made before that point
 * is only recorded and is repeated from OnPlay. After PTZ is set up, pan/tilt, zoom, focus,
 * preset, backlight and menu commands go through a ProtocolPelcoD object whose command events are
 * forwarded to the control, while iris, day/night and aux outputs call the control directly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Net;

using System.Net.Sockets;                    //TCP client socket

namespace Zaltevo.EasyView.Driver.ACTi
{
    public class CACTiMediaControl
    {
        //
        // ActiView Interface v2.1 PTZ protocol configuration
        //

        const int SpeedFactor = 50;

        /// <summary>
        /// Created only in the constructor and dereferenced by every member, including the Bounds
        /// property.
        /// </summary>
        private AxnvUnifiedControlLib.AxnvUnifiedControl m_ActiCtrl = null;

        private string m_Name;
        private string m_Password;

        private IPEndPoint m_TargetEP;

        /// <summary>
        /// m_PendingConnectPTZ remembers a ConnectPTZ request made before playback began.
        /// m_Connected is set only by OnPlay and is cleared by StartStream and StopStream.
        /// </summary>
        private bool m_PendingConnectPTZ = false;
        private bool m_Connected = false;
        /// <summary>
        /// Holds whatever SetStreamConfig stored. GetStreamConfig overwrites most of its fields
        /// from the control and returns this same object.
        /// </summary>
        private TStreamConfig m_StreamConfig = new TStreamConfig();

        public TTokenId m_CameraToken;

        public IPAddress m_CameraIpAddr;
        public string m_HostName;

        //rect info
        public Rectangle Bounds
        {
            get
            {
                return m_ActiCtrl.Bounds;
            }
        }//end of rect info

        public CACTiMediaControl(Control Parent, string Name, string Password, IPEndPoint TargetEP, string HostName)
        {

            if (m_ActiCtrl == null)
            {
                m_ActiCtrl = new AxnvUnifiedControlLib.AxnvUnifiedControl();
                m_ActiCtrl.Parent = Parent;
                m_ActiCtrl.OnPlay += new AxnvUnifiedControlLib._DnvUnifiedControlEvents_OnPlayEventHandler(OnPlay);

                m_Name = Name;
                m_Password = Password;
                m_TargetEP = TargetEP;

                // The IP address comes from TargetEP, but StartStream later uses m_HostName as the
                // stream source.
                m_CameraIpAddr = m_TargetEP.Address;
                m_HostName = HostName;
            }
        }

        public void SetLocation(int Left, int Top, int Right, int Bottom)
        {
            // Converts edge coordinates to width and height; for example (10, 20, 330, 260) places
            // a 320x240 control at (10, 20).
            m_ActiCtrl.SetBounds(Left, Top, Right - Left, Bottom - Top);
        }

        private void MyDebug(string str)
        {
        }

        /// <summary>
        /// Passed to DisplayTitleBar and Connect in StartStream.
        /// </summary>
        const uint SID = 0;

        /// <summary>
        /// Set by StartStream and used both as the control ID and as the PTZ address in ConnectPTZ,
        /// so StartStream must run before PTZ is set up.
        /// </summary>
        uint m_PTZCamera;

        //Version Interface v2.1 control
        public void StartStream(Control Parent, uint PTZCamera)
        {
            // Resets m_Connected and sets up a network source named by m_HostName with fixed
            // ports: HTTP 80, register 6000, control 6001, streaming 6002 and multicast 5000. It
            // then connects. A NetworkStatus of zero or less right after Connect throws. Otherwise
            // Play is called, and the connected state arrives later through OnPlay.
            MyDebug("ACTiCtrl StartStream started, NetworkStatus=" + m_ActiCtrl.NetworkStatus.ToString() + ", ContentStatus=" + m_ActiCtrl.ContentStatus.ToString());

            m_Connected = false;
            m_PTZCamera = PTZCamera;
            m_ActiCtrl.Parent = Parent;

            m_ActiCtrl.ID = (int)m_PTZCamera;
            m_ActiCtrl.MediaType = 1; //network
            m_ActiCtrl.MediaSource = m_HostName;

            m_ActiCtrl.MediaUsername = m_Name;
            m_ActiCtrl.MediaPassword = m_Password;
            m_ActiCtrl.MulticastIP = "";
            m_ActiCtrl.HttpPort = 80;
            m_ActiCtrl.RegisterPort = 6000;
            m_ActiCtrl.ControlPort = 6001;
            m_ActiCtrl.StreamingPort = 6002;
            m_ActiCtrl.MulticastPort = 5000;
            m_ActiCtrl.StretchToFit = 1;
            m_ActiCtrl.AutoReconnect = 1;
            m_ActiCtrl.DisplayTitleBar((int)SID);

            m_ActiCtrl.Connect((int)SID);
            
            if (m_ActiCtrl.NetworkStatus <= 0)
            {
                throw new Exception("Stream connect failed");
            }

            m_ActiCtrl.Play();
        }

        public void StopStream()
        {
            MyDebug("ACTiCtrl StopStream started, NetworkStatus=" + m_ActiCtrl.NetworkStatus.ToString() + ", ContentStatus=" + m_ActiCtrl.ContentStatus.ToString());

            // PTZ is shut down first while the stream is still up, then playback stops, then the
            // network disconnects; each step runs only if the control reports that state as
            // active.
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

            MyDebug("ACTiCtrl StopStream done, NetworkStatus=" + m_ActiCtrl.NetworkStatus.ToString() + ", ContentStatus=" + m_ActiCtrl.ContentStatus.ToString());
        }

        public void SetStreamConfig(TStreamConfig Config)
        {
            MyDebug("ACTiCtrl SetStreamConfig:");
            m_StreamConfig = Config;

            MyDebug("  BitRate=" + m_StreamConfig.m_BitRate.ToString() + ", FrameRate=" + m_StreamConfig.m_FrameRate.ToString() + ", Resolution=" + m_StreamConfig.m_Horizontal.ToString() + "x" + m_StreamConfig.m_Vertical.ToString());
        }

        public TStreamConfig GetStreamConfig()
        {
            MyDebug("ACTiCtrl GetStreamConfig:");

            // Brightness and hue are scaled from 0..100 to 0..255, and contrast and saturation to
            // 0..127, using integer division; brightness 50 gives 50*255/100 = 127.
            m_StreamConfig.m_Mode = TStreamConfig.enumMode.nw;
            m_StreamConfig.m_Brightness = (ushort)(m_ActiCtrl.Brightness * 255 / 100);
            m_StreamConfig.m_Contrast = (ushort)(m_ActiCtrl.Contrast * 127 / 100);
            m_StreamConfig.m_Hue = (ushort)(m_ActiCtrl.Hue * 255 / 100);
            m_StreamConfig.m_Saturation = (ushort)(m_ActiCtrl.Saturation * 127 / 100);

            // Maps the control's bitrate index to a rate. Indices 10 to 12 all give 2048, and any
            // unknown index gives 16.
            switch (m_ActiCtrl.BitRate)
            {
                case 0: m_StreamConfig.m_BitRate = 28; break;
                case 1: m_StreamConfig.m_BitRate = 56; break;
                case 2: m_StreamConfig.m_BitRate = 128; break;
                case 3: m_StreamConfig.m_BitRate = 256; break;
                case 4: m_StreamConfig.m_BitRate = 384; break;
                case 5: m_StreamConfig.m_BitRate = 512; break;
                case 6: m_StreamConfig.m_BitRate = 768; break;
                case 7: m_StreamConfig.m_BitRate = 1024; break;
                case 8: m_StreamConfig.m_BitRate = 1228; break;
                case 9: m_StreamConfig.m_BitRate = 1536; break;
                case 10: m_StreamConfig.m_BitRate = 2048; break;
                case 11: m_StreamConfig.m_BitRate = 2048; break;
                case 12: m_StreamConfig.m_BitRate = 2048; break;
                default: m_StreamConfig.m_BitRate = 16; break;
            }

            m_StreamConfig.m_FrameRate = (ushort)m_ActiCtrl.Fps;

            // Indices 0 to 2 give NTSC sizes and 3 to 5 give PAL sizes; any other index falls back
            // to 720x576 PAL, the same as index 3.
            switch (m_ActiCtrl.Resolution)
            {
                case 0:
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.NTSC;
                    m_StreamConfig.m_Horizontal = 720;
                    m_StreamConfig.m_Vertical = 480;
                    break;
                case 1:
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.NTSC;
                    m_StreamConfig.m_Horizontal = 352;
                    m_StreamConfig.m_Vertical = 240;
                    break;
                case 2:
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.NTSC;
                    m_StreamConfig.m_Horizontal = 160;
                    m_StreamConfig.m_Vertical = 120;
                    break;
                case 3:
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.PAL;
                    m_StreamConfig.m_Horizontal = 720;
                    m_StreamConfig.m_Vertical = 576;
                    break;
                case 4:
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.PAL;
                    m_StreamConfig.m_Horizontal = 352;
                    m_StreamConfig.m_Vertical = 288;
                    break;
                case 5:
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.PAL;
                    m_StreamConfig.m_Horizontal = 176;
                    m_StreamConfig.m_Vertical = 144;
                    break;
                default:
                    m_StreamConfig.m_Format = TStreamConfig.enumFormat.PAL;
                    m_StreamConfig.m_Horizontal = 720;
                    m_StreamConfig.m_Vertical = 576;
                    break;
            }

            MyDebug("  BitRate=" + m_StreamConfig.m_BitRate.ToString() + ", FrameRate=" + m_StreamConfig.m_FrameRate.ToString() + ", Resolution=" + m_StreamConfig.m_Horizontal.ToString() + "x" + m_StreamConfig.m_Vertical.ToString());

            return m_StreamConfig;
        }

        //Version 2.1 of Actiview, using already defined pelco-d protocol of Vendor CAM-6500
        public void ConnectPTZ()
        {
            // Without a playing stream, this only sets m_PendingConnectPTZ so that OnPlay can
            // repeat the call. With one, it sets up the control for Pelco-D over a 9600 baud N81
            // serial link, using a .ptz profile from the application's startup folder. It then
            // enables PTZ and creates a ProtocolPelcoD for m_PTZCamera whose command updates reach
            // the camera through SendPTZCommand.
            MyDebug("ACTiCtrl ConnectPTZ started, PTZStatus=" + m_ActiCtrl.PTZStatus.ToString());

            if (m_Connected == true)
            {

                m_ActiCtrl.Vendor = "CAM-6500";
                m_ActiCtrl.Protocol = "Pelco-D";
                m_ActiCtrl.PTZFile = Application.StartupPath + "\\ACTi CAM-6500_Pelco-D.ptz";
                m_ActiCtrl.AddressID = (int)m_PTZCamera;
                m_ActiCtrl.Parity = "N81";
                m_ActiCtrl.BaudRate = 9600;

                m_ActiCtrl.EnablePTZ();

                m_ActiCtrl.PTZPanSpeed = 5;
                m_ActiCtrl.PTZTiltSpeed = 5;
                //used to control our own camera commands methods
                m_CameraCmd = new Driver.CameraProcols.ProtocolPelcoD(m_PTZCamera);
                m_CameraCmd.eventCommandUpdate += new CameraProcols.ProtocolPelcoD.delegateCommandUpdate(m_CameraCmd_eventCommandUpdate);
                
            }
            else
            {
                m_PendingConnectPTZ = true;
            }

            MyDebug("ACTiCtrl ConnectPTZ done, PTZStatus=" + m_ActiCtrl.PTZStatus.ToString());
        }
        /// <summary>
        /// Forwards each command string produced by ProtocolPelcoD to the control for sending.
        /// </summary>
        void m_CameraCmd_eventCommandUpdate(string Cmd)
        {
            m_ActiCtrl.SendPTZCommand(Cmd);
        }
        public void DisconnectPTZ()
        {
            // When PTZ is active, it turns OSD, backlight and day/night off and stops move, zoom,
            // focus and iris before disabling PTZ, so the camera is left still.
            MyDebug("ACTiCtrl DisconnectPTZ started, PTZStatus=" + m_ActiCtrl.PTZStatus.ToString());
            if (m_ActiCtrl.PTZStatus > 0)
            {
                m_ActiCtrl.PTZOSD("OFF");
                m_ActiCtrl.PTZBLC("OFF");
                m_ActiCtrl.PTZDayNight("OFF");
                m_ActiCtrl.PTZMove("STOP");
                m_ActiCtrl.PTZZoom("STOP");
                m_ActiCtrl.PTZFocus("STOP");
                m_ActiCtrl.PTZIris("STOP");
                m_ActiCtrl.DisablePTZ();

            }
            MyDebug("ACTiCtrl DisconnectPTZ done, PTZStatus=" + m_ActiCtrl.PTZStatus.ToString());
        }

        public void PanTilt(int Pan, int Tilt)
        {
            // PanTilt, Zoom, Focus and Preset do nothing until ConnectPTZ has created m_CameraCmd,
            // and they do not check PTZStatus.
            if (m_CameraCmd != null)
                m_CameraCmd.PanTilt(Pan, Tilt);
        }

        /// <summary>
        /// A preset number that OnPlay moves to once content is playing; zero means none.
        /// </summary>
        uint m_PendingPreset = 0;
        /// <summary>
        /// Null until ConnectPTZ runs with a connected stream.
        /// </summary>
        Driver.CameraProcols.ProtocolPelcoD m_CameraCmd = null;
        public void Zoom(int Zoom)
        {
            if (m_CameraCmd != null)
                m_CameraCmd.Zoom(Zoom);
        }

        public void Focus(Enums.enumCamFocus Focus)
        {
            if (m_CameraCmd != null)
                m_CameraCmd.Focus(Focus);
        }

        public void Iris(Enums.enumCamIris Iris)
        {
            // Iris talks to the control directly rather than through m_CameraCmd. None maps to
            // STOP, and unknown values send nothing.
            if (m_ActiCtrl.PTZStatus <= 0)
                return;

            switch (Iris)
            {
                case Enums.enumCamIris.Auto:
                    m_ActiCtrl.PTZIris("AUTO");
                    break;

                case Enums.enumCamIris.Close:
                    m_ActiCtrl.PTZIris("CLOSE");

                    break;

                case Enums.enumCamIris.None:
                    m_ActiCtrl.PTZIris("STOP");

                    break;

                case Enums.enumCamIris.Open:
                    m_ActiCtrl.PTZIris("OPEN");

                    break;

                default:
                    return;
            }
        }
        public void Preset(Enums.enumCamPosition CamPosition, UInt32 Pos)
        {
             if (m_CameraCmd != null)
                m_CameraCmd.Preset(CamPosition, Pos);
            
        }

        public void DayNight(Enums.enumCamDayNight DNA)
        {
            // Only Off and On send a command; other values return silently.
            if (m_ActiCtrl.PTZStatus <= 0)
                return;

            switch (DNA)
            {
                case Enums.enumCamDayNight.Off:

                    m_ActiCtrl.PTZDayNight("OFF");
                    break;

                case Enums.enumCamDayNight.On:

                    m_ActiCtrl.PTZDayNight("ON");
                    break;

                default:
                    return;
            }
        }

        public void BackLight(bool OnOff)
        {
            // BackLight and CamMenu need both active PTZ on the control and a command object.
            if (m_ActiCtrl.PTZStatus <= 0)
                return;
            if (m_CameraCmd != null)
                m_CameraCmd.BackLight(OnOff);
        }

        public void CamMenu(Enums.enumCamMenu MenuItem)
        {
            if (m_ActiCtrl.PTZStatus <= 0)
                return;
            if (m_CameraCmd != null)
                m_CameraCmd.Menu(MenuItem);
        }

        public void Aux(uint Pin, Enums.enumPinState state)
        {
            // Only pins 0 and 1 are accepted, mapped to outputs 1 and 2. On raises only the
            // matching output; pin 1 gives auxin 2 and DigitalOutput(0, 1, 0, 0). Off sends (0, 0,
            // 0, 1) whichever pin is given.
            if (m_ActiCtrl.PTZStatus <= 0)
                return;
            if (Pin > 1)
                return;
            short auxin = (short)(Pin + 1);
            switch (state)
            {
                case Enums.enumPinState.On:
                    if (auxin == 1)
                    {
                        m_ActiCtrl.DigitalOutput(1, 0, 0, 0);
                    }
                    else if (auxin == 2)
                    {
                        m_ActiCtrl.DigitalOutput(0, 1, 0, 0);
                    }
                    break;
                case Enums.enumPinState.Off:
                    m_ActiCtrl.DigitalOutput(0, 0, 0, 1); 
                        break;
                default:
                    return;
            }



        }

        //Version Interface v2.1 callback events
        private void OnPlay(object sender, AxnvUnifiedControlLib._DnvUnifiedControlEvents_OnPlayEvent e)
        {
            // Acts only when content is playing: it marks the stream connected, finishes a
            // deferred ConnectPTZ and moves to a pending preset. Both pending values are cleared
            // afterwards, so each deferred action runs at most once. Exceptions are swallowed so
            // they do not leave the control's event.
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

                    if (m_PendingPreset > 0)
                    {
                        m_ActiCtrl.PTZPreset("GOTO", (short)m_PendingPreset);
                    }
                    m_PendingPreset = 0;
                }
            }
            catch
            {
            }
        }


        public void Dispose()
        {
            // Uses the same teardown order as StopStream, but disables PTZ without first resetting
            // OSD and motion, then disposes the control. Exceptions end the method quietly, and
            // one thrown in an earlier step skips the control's own Dispose.
            MyDebug("ACTiCtrl Dispose:");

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
            }
        }

    }
}
