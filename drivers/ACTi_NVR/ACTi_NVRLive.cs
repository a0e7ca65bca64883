/*
 * Wraps one embedded ActiveX video control per live view. A CACTi_NVRLive creates the control,
 * points it at a camera through the recorder's address and credentials, connects, starts playback
 * once connected, and passes pan, tilt, zoom and other camera commands to it. Connection moves
 * from StartStream to OnConnect (play or fail) to OnPlay, which marks the stream connected and
 * then applies any PTZ connect or preset GOTO asked for earlier. A one-shot 5-second timer reports
 * the status if OnConnect does not arrive first. A static map shared by all instances ties each
 * control to its owner and the caller's CustomData, so callbacks can find them and Dispose can cut
 * them off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zaltevo.EasyView.Enums;
using Zaltevo.EasyView.Driver.CameraProcols;
using System.Windows.Forms;
using System.IO;
using System.Drawing;

namespace Zaltevo.EasyView.Driver.ACTi_NVR
{
    /// <summary>
    /// Groups items for one camera address and one date. List starts empty and is an untyped
    /// ArrayList, so readers must cast whatever they take out.
    /// </summary>
    public class CNVRRecordingList
    {
        public System.Net.IPAddress CameraIpAddr;
        public DateTime Date;
        public System.Collections.ArrayList List;
        public CNVRRecordingList(System.Net.IPAddress ipAddr, DateTime date)
        {
            CameraIpAddr = ipAddr;
            Date = date;
            List = new System.Collections.ArrayList();
        }
    }

    /// <summary>
    /// Plain event record. The constructor leaves the strings empty rather than null and sets the
    /// time to tick zero (DateTime.MinValue), so no field is null before it is filled in.
    /// </summary>
    public class CNVREvent
    {
        public string eventId;
        public DateTime eventDateTime;
        public int cameraId;
        public string eventType;

        public CNVREvent()
        {
            eventId = "";
            eventDateTime = new System.DateTime(0);
            cameraId = 0;
            eventType = "";
        }
    }

    /// <summary>
    /// Holds a camera's type and whether it is a video server and has audio, all set once through
    /// the constructor.
    /// </summary>
    public class CNVRCameraProperties
    {
        public string CameraType;
        public bool IsVideoServer;
        public bool HasAudio;
        public CNVRCameraProperties(string cam, bool vs, bool audio)
        {
            CameraType = cam;
            IsVideoServer = vs;
            HasAudio = audio;
        }
    }

    /// <summary>
    /// Camera settings record. Only id and the two flags get defaults, so name, model, server_ip
    /// and the credentials stay null until assigned.
    /// </summary>
    public class CNVRCameraConfig
    {
        public int id;
        public string name;
        public string model;
        public System.Net.IPAddress server_ip;
        public string username;
        public string password;
        public bool videoServer;
        public bool audioOn;

        public CNVRCameraConfig()
        {
            id = 0;
            videoServer = false;
            audioOn = false;
        }
    }

    /// <summary>
    /// Recording record whose times start at tick zero (DateTime.MinValue), since DateTime cannot
    /// be null. timezone defaults to 12 and gop, filesize and status default to 0.
    /// </summary>
    public class CNVRRecording
    {
        public string recording_id;
        public int camera_id;
        public string camera_name;
        public string event_id;
        public string rec_type;
        public string filelocation;
        public string thumbnaillocation;
        public DateTime starttime;
        public DateTime endtime;
        public DateTime duration;
        public int timezone;
        public int gop;
        public int filesize;
        public int status;
        public DateTime createdatetime;
        public DateTime deleteddatetime;

        public CNVRRecording()
        {
            starttime = new System.DateTime(0);
            endtime = new System.DateTime(0);
            createdatetime = new System.DateTime(0);
            deleteddatetime = new System.DateTime(0);
            timezone = 12;
            gop = 0;
            filesize = 0;
            status = 0;
        }
    }

    /// <summary>
    /// Orders CNVRRecording objects by starttime, earliest first, for IComparer users such as
    /// ArrayList.Sort. If either argument is null the pair counts as equal (0), so nulls are not
    /// moved to either end.
    /// </summary>
    class RecordingSorter : IComparer
    {
        public RecordingSorter() { }
        public int Compare(Object x, Object y)
        {
            if ((x != null) && (y != null))
            {
                CNVRRecording xRef = x as CNVRRecording;
                CNVRRecording yRef = y as CNVRRecording;
                return xRef.starttime.CompareTo(yRef.starttime);
            }
            return 0;
        }
    }

    /// <summary>
    /// Same ordering rule as RecordingSorter, applied to CNVREvent.eventDateTime.
    /// </summary>
    class EventSorter : IComparer
    {
        public EventSorter() { }
        public int Compare(Object x, Object y)
        {
            if ((x != null) && (y != null))
            {
                CNVREvent xRef = x as CNVREvent;
                CNVREvent yRef = y as CNVREvent;
                return xRef.eventDateTime.CompareTo(yRef.eventDateTime);
            }
            return 0;
        }
    }

    /// <summary>
    /// Pairs a live view with the opaque CustomData its creator supplied. It is stored per control
    /// in CACTi_NVRLive's static map, so control callbacks can recover both the owning instance and
    /// the value to hand back through eventConnectionStatus.
    /// </summary>
    class LiveContext
    {
        private Object m_CustomData;
        private CACTi_NVRLive m_LiveInstance;

        internal Object CustomData
        {
            get { return m_CustomData; }
        }
        internal CACTi_NVRLive LiveInstance
        {
            get { return m_LiveInstance; }
        }

        internal LiveContext(CACTi_NVRLive LiveInstance, Object CustomData)
        {
            m_LiveInstance = LiveInstance;
            m_CustomData = CustomData;
        }
    }


    /// <summary>
    /// One live camera view: it owns its control, tracks a small connection state machine, and
    /// turns PTZ requests into control calls. Call StartStream first. Before the stream plays,
    /// ConnectPTZ and preset GOTO requests are deferred, and the calls that check PTZStatus do
    /// nothing.
    /// </summary>
    public class CACTi_NVRLive
    {
        /// <summary>
        /// Shared by every instance, which is why each access takes a lock. The constructor adds
        /// entries and Dispose removes them; a callback that finds no entry treats the control as
        /// gone and does nothing.
        /// </summary>
        private static Dictionary<AxnvUnifiedControlLib.AxnvUnifiedControl, LiveContext> m_ContextList = new Dictionary<AxnvUnifiedControlLib.AxnvUnifiedControl, LiveContext>();
        private AxnvUnifiedControlLib.AxnvUnifiedControl m_Acti_NVRCtrl;
        private CACTi_NVR m_ACTi_NVR;
        private String m_NvrName;
        private String m_NvrIpAddr = "";
        private String m_NvrPassword;
        private TStreamConfig m_StreamConfig = new TStreamConfig();

        /// <summary>
        /// StartStream and OnConnect set m_Connecting, and the next OnPlay consumes it. m_Connected
        /// becomes true only when that OnPlay sees content; StopStream and a new StartStream clear
        /// it.
        /// </summary>
        private bool m_Connecting = false;
        private bool m_Connected = false;
        /// <summary>
        /// Requests made while m_Connected is false. OnPlay replays ConnectPTZ if the flag is set
        /// and sends a GOTO for a nonzero preset, then clears both. Only the most recent GOTO
        /// preset is kept.
        /// </summary>
        private bool m_PendingConnectPTZ = false;
        private uint m_PendingPreset = 0;
        public String m_Filename = "";
        public TTokenId m_CameraToken;
        public System.Net.IPAddress m_CameraIpAddr;
        private String m_CameraName;
        private String m_CameraPassword;
        private int m_CameraId;
        /// <summary>
        /// Set by StartStream. It chooses between m_ErnaProtocol and m_PelcoDProtocol routing in
        /// every PTZ method.
        /// </summary>
        private Boolean m_IsIPConverter;

        ProtocolERNA m_ErnaProtocol;
        ProtocolPelcoD m_PelcoDProtocol;

        public TTokenId m_PlaybackToken;
        public DateTime m_StartTime = new DateTime(0);
        public CNVRRecordingList m_RecordingList;
        public DateTime m_FileStartTime = new DateTime(0);
        public DateTime m_FileEndTime = new DateTime(0);
        public Int64 m_FileDuration = 0;
        public Int32 m_FileTimezone = 0;
        System.Timers.Timer m_SaveRecordedFileTimer = new System.Timers.Timer();
        public enumPlayBackStates m_PlaybackState = enumPlayBackStates.PB_Idle;
        public Int32 m_RecordingListIndex = 0;
        public String m_EVConfigCameraName = "";
        private DateTime m_CurrentTime = new DateTime(0);


        /// <summary>
        /// Raised with true when NetworkStatus &gt; 0. It can fire from the control's OnConnect
        /// handler or from the timeout callback, which runs on a thread-pool thread, so handlers
        /// that touch UI must marshal themselves.
        /// </summary>
        public delegate void delegateConnectionStatus(Boolean Connected, Object CustomData);
        public delegateConnectionStatus eventConnectionStatus;


        /// <summary>
        /// One-shot connect watchdog, created anew by each StartStream and disposed by OnConnect
        /// once a result arrives.
        /// </summary>
        private System.Threading.Timer m_ConnectionTimeout;

        /// <summary>
        /// Creates and subscribes the control, then registers it, so the map entry exists before
        /// StartStream can trigger any connect or play event. Name, Password and Address belong to
        /// the recorder and are kept for StartStream. Each instance gets a new control, so
        /// Dictionary.Add does not meet a duplicate key here.
        /// </summary>
        public CACTi_NVRLive(CACTi_NVR Parent, Control StreamParent, String Name, String Password, String Address, Object CustomData)
        {
            m_Acti_NVRCtrl = new AxnvUnifiedControlLib.AxnvUnifiedControl();
            m_Acti_NVRCtrl.OnPlay += new AxnvUnifiedControlLib._DnvUnifiedControlEvents_OnPlayEventHandler(this.OnPlay);
            m_Acti_NVRCtrl.OnConnect += new AxnvUnifiedControlLib._DnvUnifiedControlEvents_OnConnectEventHandler(m_Acti_NVRCtrl_OnConnect);
            m_ACTi_NVR = Parent;
            m_Acti_NVRCtrl.Parent = StreamParent;
            m_NvrName = Name;
            m_NvrPassword = Password;
            m_NvrIpAddr = Address;

            lock (m_ContextList)
            {
                m_ContextList.Add(m_Acti_NVRCtrl, new LiveContext(this, CustomData));
            }
        }

        /// <summary>
        /// Tears down under the control's lock, which the callbacks also take, so a callback either
        /// finishes first or afterwards finds no map entry. The entry is removed first. Stop and
        /// Disconnect run only if the control reports content or network. The control is disposed
        /// and nulled in finally whatever happens, and all exceptions are swallowed.
        /// </summary>
        public void Dispose()
        {
            if (m_Acti_NVRCtrl != null)
            {
                lock (m_Acti_NVRCtrl)
                {
                    try
                    {
                        lock (m_ContextList)
                        {
                            if (m_ContextList.ContainsKey(m_Acti_NVRCtrl))
                            {
                                m_ContextList.Remove(m_Acti_NVRCtrl);
                            }
                        }
                        if (m_Acti_NVRCtrl.ContentStatus != 0)
                        {
                            m_Acti_NVRCtrl.Stop();
                        }
                        if (m_Acti_NVRCtrl.NetworkStatus > 0)
                        {
                            m_Acti_NVRCtrl.Disconnect();
                        }
                    }
                    catch { }
                    finally
                    {
                        try
                        {
                            m_Acti_NVRCtrl.Dispose();
                            m_Acti_NVRCtrl = null;
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// The body is empty, so the trace calls in this class have no effect beyond building their
        /// strings.
        /// </summary>
        private void MyDebug(String str)
        {
        }

        public Rectangle Bounds
        {
            get { return m_Acti_NVRCtrl.Bounds; }
        }

        /// <summary>
        /// Takes edges and converts them to width and height: Left=10, Top=20, Right=330,
        /// Bottom=260 gives a 320x240 control placed at (10,20).
        /// </summary>
        public void SetLocation(int Left, int Top, int Right, int Bottom)
        {
            m_Acti_NVRCtrl.SetBounds(Left, Top, Right - Left, Bottom - Top);
        }

        /// <summary>
        /// Stores the camera details and configures the control to reach the camera through the
        /// recorder; the ASE properties carry the recorder's address and credentials. It then arms
        /// the 5000 ms one-shot timer and calls Connect. The result does not come back as a return
        /// value; it arrives later through OnConnect.
        /// </summary>
        public void StartStream(Int32 CameraId, System.Net.IPAddress CameraIpAddr, String CameraName, String CameraPassword, Boolean IsIPConverter)
        {
            MyDebug("ACTi_NVRCtrl StartStream: CameraId=" + CameraId + ", CameraIpAddr=" + CameraIpAddr.ToString() + ", CameraName=" + CameraName + ", CameraPassword=" + CameraPassword);

            m_CameraId = CameraId;
            m_CameraIpAddr = CameraIpAddr;
            m_CameraName = CameraName;
            m_CameraPassword = CameraPassword;
            m_IsIPConverter = IsIPConverter;
            // Cleared now so that PTZ and preset requests made before the new stream plays are
            // deferred rather than sent.
            m_Connected = false;

            m_Acti_NVRCtrl.ID = m_CameraId;
            m_Acti_NVRCtrl.MediaType = 1; //CAMERA
            m_Acti_NVRCtrl.MediaSource = m_CameraIpAddr.ToString();
            m_Acti_NVRCtrl.MediaUsername = m_CameraName;
            m_Acti_NVRCtrl.MediaPassword = m_CameraPassword;
            m_Acti_NVRCtrl.MulticastIP = "";
            m_Acti_NVRCtrl.HttpPort = 80;
            m_Acti_NVRCtrl.RegisterPort = 6000;
            m_Acti_NVRCtrl.ControlPort = 6001;
            m_Acti_NVRCtrl.StreamingPort = 6002;
            m_Acti_NVRCtrl.MulticastPort = 5000;
            m_Acti_NVRCtrl.ASEMediaSource = m_NvrIpAddr;
            m_Acti_NVRCtrl.ASEMediaUserName = m_NvrName;
            m_Acti_NVRCtrl.ASEMediaPassword = m_NvrPassword;
            m_Acti_NVRCtrl.ASEControlPort = 6001;
            m_Acti_NVRCtrl.ASEStreamingPort = 6002;
            m_Acti_NVRCtrl.EnableASE = true;
            m_Acti_NVRCtrl.StretchToFit = 1;
            m_Acti_NVRCtrl.AutoReconnect = 1;
            m_Acti_NVRCtrl.DisplayTitleBar(0); //no titlebar

            // Disposes the previous call's watchdog so that only one timer exists per instance.
            if (m_ConnectionTimeout != null)
            {
                m_ConnectionTimeout.Dispose();
            }
            // A period of 0 makes the timer fire once. The control itself is passed as the state
            // argument so the callback can look up its context.
            m_ConnectionTimeout = new System.Threading.Timer(OnConnectionTimeout, m_Acti_NVRCtrl, 5000, 0);
            m_Acti_NVRCtrl.Connect(1);
            m_Connecting = true;
        }

        /// <summary>
        /// Handles the control's connect result: looks up the context, stops the watchdog, reports
        /// the result, and then either starts playback (OnPlay completes the connection) or clears
        /// m_Connecting on failure. A missing context means Dispose already ran, so it returns
        /// without touching anything.
        /// </summary>
        private void m_Acti_NVRCtrl_OnConnect(object sender, AxnvUnifiedControlLib._DnvUnifiedControlEvents_OnConnectEvent e)
        {
            if (sender is AxnvUnifiedControlLib.AxnvUnifiedControl)
            {
                AxnvUnifiedControlLib.AxnvUnifiedControl Ctrl = sender as AxnvUnifiedControlLib.AxnvUnifiedControl;
                lock (Ctrl)
                {
                    LiveContext Context = null;
                    lock (m_ContextList)
                    {
                        if (m_ContextList.ContainsKey(Ctrl))
                        {
                            Context = m_ContextList[Ctrl];
                        }
                    }
                    if (Context == null)
                    {
                        return;
                    }

                    // Stops the 5-second callback from reporting a second time. A callback that is
                    // already running can still complete, so a subscriber may still see two
                    // reports.
                    Context.LiveInstance.m_ConnectionTimeout.Dispose();

                    if (eventConnectionStatus != null)
                    {
                        if (Context != null)
                        {
                            eventConnectionStatus(Ctrl.NetworkStatus > 0, Context.CustomData);
                        }
                    }

                    if (Ctrl.NetworkStatus > 0)
                    {
                        // Set again so that the OnPlay following Play is the one that marks the
                        // stream connected.
                        Context.LiveInstance.m_Connecting = true;
                        Ctrl.Play();
                    }
                    else
                    {
                        // Stream connect failed: reported above, not thrown back into the control
                        Context.LiveInstance.m_Connecting = false;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread 5 seconds after StartStream unless the timer was disposed
        /// first. It reads NetworkStatus inside the locks but raises the event after releasing
        /// them, so a handler does not run under the control's lock. Nothing is raised when the
        /// context is gone, when the control has no underlying object, or when CustomData was null.
        /// Exceptions from the control are swallowed.
        /// </summary>
        private void OnConnectionTimeout(Object Ctrl)
        {
            if (Ctrl is AxnvUnifiedControlLib.AxnvUnifiedControl)
            {
                AxnvUnifiedControlLib.AxnvUnifiedControl ActiCtrl = Ctrl as AxnvUnifiedControlLib.AxnvUnifiedControl;
                int Status = 0;
                Object CustomData = null;
                lock (ActiCtrl)
                {
                    try
                    {
                        if (eventConnectionStatus != null && ActiCtrl.GetOcx() != null)
                        {
                            LiveContext Context = null;
                            lock (m_ContextList)
                            {
                                if (m_ContextList.ContainsKey(ActiCtrl))
                                {
                                    Context = m_ContextList[ActiCtrl];
                                    Status = ActiCtrl.NetworkStatus;
                                    CustomData = Context.CustomData;
                                }
                            }
                        }
                    }
                    catch { }
                }

                if (CustomData != null)
                {
                    eventConnectionStatus(Status > 0, CustomData);
                }
            }
        }

        /// <summary>
        /// DisconnectPTZ runs first so its stop commands still reach a connected control. Stop and
        /// Disconnect are skipped when the control reports no content or network. m_Connecting is
        /// left unchanged.
        /// </summary>
        public void StopStream()
        {
            MyDebug("ACTi_NVRCtrl StopStream: CameraIpAddr=" + m_CameraIpAddr.ToString());
            DisconnectPTZ();
            if (m_Acti_NVRCtrl.ContentStatus > 0)
            {
                m_Acti_NVRCtrl.Stop();
            }
            if (m_Acti_NVRCtrl.NetworkStatus > 0)
            {
                m_Acti_NVRCtrl.Disconnect();
            }
            m_Connected = false;
        }

        /// <summary>
        /// Only stores the reference; GetStreamConfig later overwrites its fields from the control.
        /// </summary>
        public void SetStreamConfig(TStreamConfig Config)
        {
            MyDebug("ACTi_NVRCtrl SetStreamConfig:");
            m_StreamConfig = Config;
            MyDebug("  BitRate=" + m_StreamConfig.m_BitRate + ", FrameRate=" + m_StreamConfig.m_FrameRate + ", Resolution=" + m_StreamConfig.m_Horizontal + "x" + m_StreamConfig.m_Vertical);
        }

        /// <summary>
        /// Fills m_StreamConfig from the control's current values and returns it. Picture values
        /// are treated as percentages: brightness and hue are scaled to 0..255 and contrast and
        /// saturation to 0..127, truncating. So brightness 50 gives 12750/100 = 127, and contrast
        /// 50 gives 6350/100 = 63.
        /// </summary>
        public TStreamConfig GetStreamConfig()
        {
            MyDebug("ACTi_NVRCtrl GetStreamConfig:");
            m_StreamConfig.m_Mode = TStreamConfig.enumMode.SINGLE_MODE;
            m_StreamConfig.m_Brightness = (UInt16)(m_Acti_NVRCtrl.Brightness * 255 / 100);
            m_StreamConfig.m_Contrast = (UInt16)(m_Acti_NVRCtrl.Contrast * 127 / 100);
            m_StreamConfig.m_Hue = (UInt16)(m_Acti_NVRCtrl.Hue * 255 / 100);
            m_StreamConfig.m_Saturation = (UInt16)(m_Acti_NVRCtrl.Saturation * 127 / 100);
            // Maps the control's bitrate index to the value stored in m_BitRate. For example,
            // index 7 gives 1024, and any index outside 0..12 falls to 16.
            switch (m_Acti_NVRCtrl.BitRate)
            {
                case 0: m_StreamConfig.m_BitRate = 28; break; //28
                case 1: m_StreamConfig.m_BitRate = 56; break; //56
                case 2: m_StreamConfig.m_BitRate = 128; break; //128
                case 3: m_StreamConfig.m_BitRate = 256; break; //256
                case 4: m_StreamConfig.m_BitRate = 384; break; //384
                case 5: m_StreamConfig.m_BitRate = 512; break; //512
                case 6: m_StreamConfig.m_BitRate = 768; break; //768
                case 7: m_StreamConfig.m_BitRate = 1024; break; //1024
                case 8: m_StreamConfig.m_BitRate = 1228; break; //1228
                case 9: m_StreamConfig.m_BitRate = 1536; break; //1536
                case 10: m_StreamConfig.m_BitRate = 2048; break; //2048
                case 11: m_StreamConfig.m_BitRate = 2048; break; //3072
                case 12: m_StreamConfig.m_BitRate = 2048; break; //4096
                default: m_StreamConfig.m_BitRate = 16; break; //should never happen
            }
            // Fps is copied without scaling.
            m_StreamConfig.m_FrameRate = (UInt16)m_Acti_NVRCtrl.Fps;
            // Indexes 0-2 are NTSC sizes and 3-5 are PAL sizes. Index 4 gives PAL 352x288, and any
            // other value falls back to PAL 720x576.
            switch (m_Acti_NVRCtrl.Resolution)
            {
                case 0: m_StreamConfig.m_Format = TStreamConfig.enumFormat.NTSC; m_StreamConfig.m_Horizontal = 720; m_StreamConfig.m_Vertical = 480; break; //720x480
                case 1: m_StreamConfig.m_Format = TStreamConfig.enumFormat.NTSC; m_StreamConfig.m_Horizontal = 352; m_StreamConfig.m_Vertical = 240; break; //352x240
                case 2: m_StreamConfig.m_Format = TStreamConfig.enumFormat.NTSC; m_StreamConfig.m_Horizontal = 160; m_StreamConfig.m_Vertical = 120; break; //160x120
                case 3: m_StreamConfig.m_Format = TStreamConfig.enumFormat.PAL; m_StreamConfig.m_Horizontal = 720; m_StreamConfig.m_Vertical = 576; break; //720x576
                case 4: m_StreamConfig.m_Format = TStreamConfig.enumFormat.PAL; m_StreamConfig.m_Horizontal = 352; m_StreamConfig.m_Vertical = 288; break; //352x288
                case 5: m_StreamConfig.m_Format = TStreamConfig.enumFormat.PAL; m_StreamConfig.m_Horizontal = 176; m_StreamConfig.m_Vertical = 144; break; //176x144
                default: m_StreamConfig.m_Format = TStreamConfig.enumFormat.PAL; m_StreamConfig.m_Horizontal = 720; m_StreamConfig.m_Vertical = 576; break; //should never happen
            }
            MyDebug("  BitRate=" + m_StreamConfig.m_BitRate + ", FrameRate=" + m_StreamConfig.m_FrameRate + ", Resolution=" + m_StreamConfig.m_Horizontal + "x" + m_StreamConfig.m_Vertical);
            return m_StreamConfig;
        }

        /// <summary>
        /// Enables PTZ on the control and creates the protocol object that later methods route
        /// through, but only once the stream is connected. Before that it just sets
        /// m_PendingConnectPTZ, and OnPlay calls it again. The two branches differ in vendor,
        /// protocol name, baud rate and protocol class; both use the camera id as the PTZ address.
        /// </summary>
        public void ConnectPTZ()
        {
            MyDebug("ACTi_NVRCtrl ConnectPTZ started: PTZStatus=" + m_Acti_NVRCtrl.PTZStatus);

            if (m_Connected)
            {
                if (m_IsIPConverter)
                {
                    m_Acti_NVRCtrl.Vendor = "Zaltevo";
                    m_Acti_NVRCtrl.Protocol = "ERNA";
                    m_Acti_NVRCtrl.PTZFile = Application.StartupPath + "\\" + "ACTi CAM-6500_Pelco-D.ptz";
                    m_Acti_NVRCtrl.AddressID = m_CameraId;
                    m_Acti_NVRCtrl.Parity = "N81";
                    m_Acti_NVRCtrl.BaudRate = 2400;
                    m_Acti_NVRCtrl.EnablePTZ();
                    m_ErnaProtocol = new ProtocolERNA((uint)m_CameraId);
                    m_ErnaProtocol.eventCommandUpdate += new ProtocolERNA.delegateCommandUpdate(Protocol_eventCommandUpdate);
                }
                else
                {
                    m_Acti_NVRCtrl.Vendor = "CAM-6500";
                    m_Acti_NVRCtrl.Protocol = "Pelco-D";
                    m_Acti_NVRCtrl.PTZFile = Application.StartupPath + "\\" + "ACTi CAM-6500_Pelco-D.ptz";
                    m_Acti_NVRCtrl.AddressID = m_CameraId;
                    m_Acti_NVRCtrl.Parity = "N81";
                    m_Acti_NVRCtrl.BaudRate = 9600;
                    m_Acti_NVRCtrl.EnablePTZ();
                    m_PelcoDProtocol = new ProtocolPelcoD((uint)m_CameraId);
                    m_PelcoDProtocol.eventCommandUpdate += new ProtocolPelcoD.delegateCommandUpdate(Protocol_eventCommandUpdate);
                }
            }
            else
            {
                m_PendingConnectPTZ = true;
            }
            MyDebug("ACTi_NVRCtrl ConnectPTZ done: PTZStatus=" + m_Acti_NVRCtrl.PTZStatus);
        }

        /// <summary>
        /// Receives command strings from the active protocol object. A command is sent only if the
        /// control still has its underlying object and a network connection; otherwise it is
        /// dropped. Locking the control orders this against Dispose and the connect callbacks.
        /// </summary>
        void Protocol_eventCommandUpdate(String Cmd)
        {
            lock (m_Acti_NVRCtrl)
            {
                if (m_Acti_NVRCtrl.GetOcx() != null)
                {
                    if (m_Acti_NVRCtrl.NetworkStatus > 0)
                    {
                        m_Acti_NVRCtrl.SendPTZCommand(Cmd);
                    }
                }
            }
        }

        /// <summary>
        /// Runs only while PTZ is enabled. The converter path sends an OSD menu command through
        /// m_ErnaProtocol, and returns early without DisablePTZ when that object is null. The
        /// direct path sends OFF for OSD, backlight and day/night, and STOP for move, zoom, focus
        /// and iris, straight through the control.
        /// </summary>
        public void DisconnectPTZ()
        {
            MyDebug("ACTi_NVRCtrl DisconnectPTZ started: PTZStatus=" + m_Acti_NVRCtrl.PTZStatus);
            if (m_Acti_NVRCtrl.PTZStatus > 0)
            {
                if (m_IsIPConverter)
                {
                    if (m_ErnaProtocol == null)
                    {
                        return;
                    }
                    m_ErnaProtocol.Menu(enumCamMenu.OSD);
                }
                else
                {
                    m_Acti_NVRCtrl.PTZOSD("OFF");
                    m_Acti_NVRCtrl.PTZBLC("OFF");
                    m_Acti_NVRCtrl.PTZDayNight("OFF");
                    m_Acti_NVRCtrl.PTZMove("STOP");
                    m_Acti_NVRCtrl.PTZZoom("STOP");
                    m_Acti_NVRCtrl.PTZFocus("STOP");
                    m_Acti_NVRCtrl.PTZIris("STOP");
                }
                m_Acti_NVRCtrl.DisablePTZ();
            }
            MyDebug("ACTi_NVRCtrl DisconnectPTZ done: PTZStatus=" + m_Acti_NVRCtrl.PTZStatus);
        }

        /// <summary>
        /// Pan and Tilt go unchanged to the protocol object picked by m_IsIPConverter. The call is
        /// ignored unless PTZ is enabled and that object exists.
        /// </summary>
        public void PanTilt(int Pan, int Tilt)
        {
            MyDebug("ACTi_NVRCtrl PanTilt: Pan=" + Pan + ", Tilt=" + Tilt);
            if (m_Acti_NVRCtrl.PTZStatus > 0)
            {
                if (m_IsIPConverter)
                {
                    if (m_ErnaProtocol != null)
                    {
                        m_ErnaProtocol.PanTilt(Pan, Tilt);
                    }
                }
                else
                {
                    if (m_PelcoDProtocol != null)
                    {
                        m_PelcoDProtocol.PanTilt(Pan, Tilt);
                    }
                }
            }
        }

        /// <summary>
        /// Preset 0 is ignored. While connected, the action goes to the protocol object if PTZ is
        /// enabled. While not connected, only a GOTO is kept in m_PendingPreset, replacing any
        /// earlier one, and other actions are dropped. Example: Preset(GOTO, 3) before OnPlay
        /// stores 3, and OnPlay then sends PTZPreset("GOTO", 3) directly through the control.
        /// </summary>
        public void Preset(enumCamPosition Action, uint Preset)
        {
            MyDebug("ACTi_NVRCtrl Preset: Preset=" + Preset + ", Action=" + Action);
            if (Preset < 1)
            {
                return;
            }
            if (m_Connected)
            {
                if (m_Acti_NVRCtrl.PTZStatus > 0)
                {
                    if (m_IsIPConverter)
                    {
                        if (m_ErnaProtocol != null)
                        {
                            m_ErnaProtocol.Preset(Action, Preset);
                        }
                    }
                    else
                    {
                        if (m_PelcoDProtocol != null)
                        {
                            m_PelcoDProtocol.Preset(Action, Preset);
                        }
                    }
                }
            }
            else
            {
                if (Action == enumCamPosition.GOTO)
                {
                    m_PendingPreset = Preset;
                }
            }
        }

        /// <summary>
        /// Same routing as PanTilt; the value is passed unchanged.
        /// </summary>
        public void Zoom(int Zoom)
        {
            MyDebug("ACTi_NVRCtrl Zoom: Zoom=" + Zoom);
            if (m_Acti_NVRCtrl.PTZStatus > 0)
            {
                if (m_IsIPConverter)
                {
                    if (m_ErnaProtocol != null)
                    {
                        m_ErnaProtocol.Zoom(Zoom);
                    }
                }
                else
                {
                    if (m_PelcoDProtocol != null)
                    {
                        m_PelcoDProtocol.Zoom(Zoom);
                    }
                }
            }
        }

        /// <summary>
        /// Same routing as PanTilt, passing the focus action through.
        /// </summary>
        public void Focus(enumCamFocus Action)
        {
            MyDebug("ACTi_NVRCtrl Focus: Action=" + Action);
            if (m_Acti_NVRCtrl.PTZStatus > 0)
            {
                if (m_IsIPConverter)
                {
                    if (m_ErnaProtocol != null)
                    {
                        m_ErnaProtocol.Focus(Action);
                    }
                }
                else
                {
                    if (m_PelcoDProtocol != null)
                    {
                        m_PelcoDProtocol.Focus(Action);
                    }
                }
            }
        }

        /// <summary>
        /// Same routing as PanTilt, passing the iris action through.
        /// </summary>
        public void Iris(enumCamIris Action)
        {
            MyDebug("ACTi_NVRCtrl Iris: Action=" + Action);
            if (m_Acti_NVRCtrl.PTZStatus > 0)
            {
                if (m_IsIPConverter)
                {
                    if (m_ErnaProtocol != null)
                    {
                        m_ErnaProtocol.Iris(Action);
                    }
                }
                else
                {
                    if (m_PelcoDProtocol != null)
                    {
                        m_PelcoDProtocol.Iris(Action);
                    }
                }
            }
        }

        /// <summary>
        /// The converter path goes through the protocol object. The direct path calls the control
        /// itself, sending Night as ON and Day as OFF; any other value does nothing.
        /// </summary>
        public void DayNight(enumCamDayNight Action)
        {
            MyDebug("ACTi_NVRCtrl DayNight: Action=" + Action);
            if (m_Acti_NVRCtrl.PTZStatus > 0)
            {
                if (m_IsIPConverter)
                {
                    if (m_ErnaProtocol != null)
                    {
                        m_ErnaProtocol.DayNight(Action);
                    }
                }
                else
                {
                    switch (Action)
                    {
                        case enumCamDayNight.Night:
                            m_Acti_NVRCtrl.PTZDayNight("ON");
                            break;
                        case enumCamDayNight.Day:
                            m_Acti_NVRCtrl.PTZDayNight("OFF");
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Same split as DayNight: on the direct path, true sends ON and false sends OFF straight
        /// to the control.
        /// </summary>
        public void BackLight(Boolean OnOff)
        {
            MyDebug("ACTi_NVRCtrl BackLight: On=" + OnOff);
            if (m_Acti_NVRCtrl.PTZStatus > 0)
            {
                if (m_IsIPConverter)
                {
                    if (m_ErnaProtocol != null)
                    {
                        m_ErnaProtocol.BackLight(OnOff);
                    }
                }
                else
                {
                    if (OnOff)
                    {
                        m_Acti_NVRCtrl.PTZBLC("ON");
                    }
                    else
                    {
                        m_Acti_NVRCtrl.PTZBLC("OFF");
                    }
                }
            }
        }

        /// <summary>
        /// Routes a menu item through the active protocol object; DisconnectPTZ makes the same call
        /// with OSD on the converter path.
        /// </summary>
        public void CamMenu(enumCamMenu MenuItem)
        {
            MyDebug("ACTi_NVRCtrl CamMenu: MenuItem=" + MenuItem);
            if (m_Acti_NVRCtrl.PTZStatus > 0)
            {
                if (m_IsIPConverter)
                {
                    if (m_ErnaProtocol != null)
                    {
                        m_ErnaProtocol.Menu(MenuItem);
                    }
                }
                else
                {
                    if (m_PelcoDProtocol != null)
                    {
                        m_PelcoDProtocol.Menu(MenuItem);
                    }
                }
            }
        }

        /// <summary>
        /// Only pins 0 and 1 are handled, and only while PTZ is enabled. For HIGH, Index = Pin + 1
        /// selects the argument position: pin 0 sends (1,0,0,0) and pin 1 sends (0,1,0,0). LOW
        /// sends (0,0,0,1) whatever the pin.
        /// </summary>
        public void Aux(uint Pin, enumPinState state)
        {
            MyDebug("ACTi_NVRCtrl Aux: Pin=" + Pin + ", State=" + state);
            if (m_Acti_NVRCtrl.PTZStatus > 0)
            {
                if (Pin <= 1)
                {
                    Int16 Index = (Int16)(Pin + 1);
                    switch (state)
                    {
                        case enumPinState.LOW:
                            m_Acti_NVRCtrl.DigitalOutput(0, 0, 0, 1);
                            break;
                        case enumPinState.HIGH:
                            switch (Index)
                            {
                                case 1: m_Acti_NVRCtrl.DigitalOutput(1, 0, 0, 0); break;
                                case 2: m_Acti_NVRCtrl.DigitalOutput(0, 1, 0, 0); break;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Completes the connection only for the first OnPlay after OnConnect, because m_Connecting
        /// guards it. With content present it marks the stream connected and replays deferred work,
        /// ConnectPTZ first so that PTZ is enabled before the pending GOTO goes straight to the
        /// control. The preset is cleared even if PTZ was not enabled. Without content, pending
        /// requests are kept for a later connect. Exceptions are swallowed.
        /// </summary>
        private void OnPlay(object sender, AxnvUnifiedControlLib._DnvUnifiedControlEvents_OnPlayEvent e)
        {
            MyDebug("ACTi NVRCtrl OnPlay: nID=" + e.nID + ", ContentStatus=" + m_Acti_NVRCtrl.ContentStatus.ToString());
            try
            {
                if (m_Connecting)
                {
                    m_Connecting = false;
                    if (m_Acti_NVRCtrl.ContentStatus > 0)
                    {
                        m_Connected = true;
                        if (m_PendingConnectPTZ)
                        {
                            ConnectPTZ();
                        }
                        m_PendingConnectPTZ = false;
                        if (m_PendingPreset > 0)
                        {
                            if (m_Acti_NVRCtrl.PTZStatus > 0)
                            {
                                m_Acti_NVRCtrl.PTZPreset("GOTO", (Int16)m_PendingPreset);
                            }
                        }
                        m_PendingPreset = 0;
                    }
                }
            }
            catch { }
        }
    }
}
