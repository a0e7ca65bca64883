/*
 * Driver for one networked video encoder. Connect stores the endpoint, credentials and host name,
 * and creates a CACTiIOEventWrapper whose digital-input and motion callbacks become pin events for
 * listeners. Video streams are CACTiMediaControl objects kept in m_Stream and keyed by each
 * token's m_DriverData; stream, camera and PTZ calls look them up there while holding a lock on
 * that table. CanBeUsedAsCamera attaches a camera token to this host's streams, and each PTZ
 * command goes to the first stream holding a token whose driver data matches. Output pins use one
 * shared output token stored on the event wrapper. Connect must run before Active, the input
 * callbacks or any output method, because they all use the wrapper it creates.
 */
using System;
using System.Collections;
using System.Net;
using System.Windows.Forms;
using Zaltevo.EasyView.Driver.ACTiIOEventWrapper;
using Zaltevo.EasyView.Enums;
using CDeviceInfo = Zaltevo.EasyView.Config.CDeviceInfo;

namespace Zaltevo.EasyView.Driver.ACTiVideoServer
{
    /// <summary>
    /// Three different locks are used: m_Stream guards streams, camera tokens and Dispose;
    /// m_ACTiMediaEvent guards the output token and pin array; the instance itself guards the input
    /// token cache.
    /// </summary>
    public class ACTiVideoServer : IDriver, IDriverEvent, IDriverStream, IDriverCamera, IDriverNVRCamera, IDriverInput, IDriverOutput
    {
        /// <summary>
        /// Invoked synchronously, often while one of the locks above is held. Each raise site
        /// checks it for null, except SendPin, which relies on its callers having done so.
        /// </summary>
        public event delegateDriver eventDriver;

        /// <summary>
        /// Set only by Connect. IsConnected reports whether it is non-null, and ShowStream passes
        /// it to each new media control.
        /// </summary>
        private IPEndPoint m_TargetEP;
        /// <summary>
        /// Incoming I/O callbacks are compared against this value, and any whose address argument
        /// differs is ignored. CanBeUsedAsCamera also uses it to select which streams receive the
        /// camera token.
        /// </summary>
        private string m_HostName;
        private CACTiIOEventWrapper m_ACTiMediaEvent;
        /// <summary>
        /// Makes SendBoxStatusOk announce the box only once per driver instance; nothing resets it.
        /// </summary>
        private bool m_BoxStatusSent;
        /// <summary>
        /// Bit n set means digital input pin n (0–7) is currently reported Active. OnDIEventStart
        /// updates it and OnDIEventEnd clears it.
        /// </summary>
        private int oldDIMask;
        /// <summary>
        /// Same scheme as oldDIMask, but for motion pins; updated by OnMDEventStart and cleared by
        /// OnMDEventEnd.
        /// </summary>
        private int oldMDMask;

        private System.Guid m_Guid = new System.Guid("0687AAEE-B720-4fcf-8AB6-0917DBC3AAF1");
        private string m_Name = "";
        private string m_Password = "";
        /// <summary>
        /// Maps token.m_DriverData to the CACTiMediaControl showing that stream. Holding at most
        /// one entry per key is what makes ShowStream ignore a repeated token.
        /// </summary>
        private System.Collections.Hashtable m_Stream = new System.Collections.Hashtable();
        /// <summary>
        /// Maps EVData to the input token issued for it, so a repeated request returns the same
        /// token. A null EVData makes the Hashtable throw ArgumentNullException.
        /// </summary>
        private System.Collections.Hashtable inputs = new System.Collections.Hashtable();

        public ACTiVideoServer()
        {
        }

        private void MyDebug(string str)
        {
        }

        public void Dispose()
        {
            // Holding the stream lock keeps stream methods from touching a media control while it
            // is being torn down.
            lock (m_Stream)
            {
                // The event wrapper is disposed first, which ends I/O callbacks before the streams
                // are stopped. The field keeps its reference afterwards.
                if (m_ACTiMediaEvent != null)
                {
                    m_ACTiMediaEvent.Dispose();
                }
                foreach (CACTiMediaControl media in m_Stream.Values)
                {
                    // Each stream is stopped before it is disposed, matching the order StopStream
                    // uses.
                    media.StopStream();
                    media.Dispose();
                }
                m_Stream.Clear();
            }
        }

        public bool IsConnected
        {
            // Becomes true once Connect has accepted an endpoint.
            get { return m_TargetEP != null; }
        }

        public bool Active
        {
            // Throws NullReferenceException if set before Connect has created the wrapper.
            set { m_ACTiMediaEvent.Active = value; }
        }

        public void Connect(uint DeviceIdx, string Name, string Password, uint Priority, object[] Params)
        {
            // Only device index 0 exists; the DeviceIdx property returns the same value.
            if (DeviceIdx != 0)
            {
                throw new ArgumentException("Device index out of range");
            }
            if (Params.Length < 1)
            {
                throw new ArgumentException("Missing IP info");
            }
            // The exact-type comparison means a subclass of IPEndPoint is also rejected, not just
            // unrelated types.
            if (Params[0].GetType() != typeof(IPEndPoint))
            {
                throw new ArgumentException(Params[0].ToString() + " is not " + typeof(IPEndPoint).ToString());
            }
            m_TargetEP = (IPEndPoint)Params[0];
            if (Params.Length > 2 && Params[2] is string && (string)Params[2] != "")
            {
                m_HostName = (string)Params[2];
            }
            else
            {
                m_HostName = m_TargetEP.Address.ToString();
            }
            m_Name = Name;
            m_Password = Password;

            // CreateControl forces the window handle to be created on the calling thread before
            // the control is handed to the wrapper.
            Control eventControl = new Control();
            eventControl.CreateControl();
            m_ACTiMediaEvent = new CACTiIOEventWrapper(this, eventControl, m_HostName, m_Name, m_Password);
            // All four wrapper events are routed to handlers that filter on m_HostName and
            // translate bitmasks into per-pin events.
            m_ACTiMediaEvent.DigitalInput += new CACTiIOEventWrapper.delegateDI(OnDIEventStart);
            m_ACTiMediaEvent.DigitalInputEnd += new CACTiIOEventWrapper.delegateDIEnd(OnDIEventEnd);
            m_ACTiMediaEvent.MotionDetectionStart += new CACTiIOEventWrapper.delegateMDStart(OnMDEventStart);
            m_ACTiMediaEvent.MotionDetectionEnd += new CACTiIOEventWrapper.delegateMDEnd(OnMDEventEnd);
        }

        /// <summary>
        /// Always issues a new Monitor/Stream token with index 0. Priority and IdleOnly do not
        /// affect the result, and no entry is stored until ShowStream runs.
        /// </summary>
        public TTokenId CanBeUsedAsStream(uint Priority, object EVData, uint IdleOnly)
        {
            lock (m_Stream)
            {
                TDevice device = new TDevice(TDevice.enumDeviceUnit.Monitor, TDevice.enumDeviceObject.Stream);
                return new TTokenId(this, EVData, 0, device);
            }
        }

        public void ShowStream(uint Cam, TTokenId token, Control control, CDeviceInfo DeviceInfo, int Left, int Top, int Right, int Bottom, uint msInControl)
        {
            lock (m_Stream)
            {
                // A null token is ignored without error. If the key is already present, the call
                // does nothing, which keeps one media control per driver-data key.
                if (token == null)
                {
                    return;
                }
                if (!m_Stream.Contains(token.m_DriverData))
                {
                    try
                    {
                        CACTiMediaControl media = new CACTiMediaControl(control, m_Name, m_Password, m_TargetEP, m_HostName);
                        // The media control is added before it is positioned and started, so the
                        // catch block can find and dispose it if either step throws.
                        m_Stream.Add(token.m_DriverData, media);
                        media.SetLocation(Left, Top, Right, Bottom);
                        media.StartStream(control, Cam);
                        // The in-control notification is raised only after StartStream has
                        // returned without throwing.
                        if (eventDriver != null)
                        {
                            eventDriver(new TIOControl(token, token.m_DriverData, true));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Rolls back the partly set-up stream, then rethrows with the driver's
                        // ToString and this method name prefixed to the original message.
                        if (m_Stream.Contains(token.m_DriverData))
                        {
                            ((CACTiMediaControl)m_Stream[token.m_DriverData]).Dispose();
                            m_Stream.Remove(token.m_DriverData);
                        }
                        throw new Exception(ToString() + ".ShowStream -> " + ex.Message);
                    }
                }
            }
        }

        public void ResizeStream(TTokenId token, int Left, int Top, int Right, int Bottom)
        {
            lock (m_Stream)
            {
                try
                {
                    // An unknown token returns silently, and a null token raises an exception that
                    // is caught, so resizing never throws.
                    if (!m_Stream.Contains(token.m_DriverData))
                    {
                        return;
                    }
                    CACTiMediaControl media = (CACTiMediaControl)m_Stream[token.m_DriverData];
                    media.SetLocation(Left, Top, Right, Bottom);
                }
                catch
                {
                }
            }
        }

        public void StopStream(TTokenId token)
        {
            lock (m_Stream)
            {
                // The release notification is raised before the lookup, so it is sent even for a
                // token that has no stream.
                if (eventDriver != null)
                {
                    eventDriver(new TIOControl(token, token.m_DriverData, false));
                }
                if (m_Stream.Contains(token.m_DriverData))
                {
                    try
                    {
                        CACTiMediaControl media = (CACTiMediaControl)m_Stream[token.m_DriverData];
                        media.StopStream();
                        media.Dispose();
                    }
                    catch
                    {
                    }
                    // Sits outside the try so the entry is removed even if StopStream or Dispose
                    // throws.
                    m_Stream.Remove(token.m_DriverData);
                }
            }
        }

        public bool IsInStreamControl(TTokenId token)
        {
            lock (m_Stream)
            {
                try
                {
                    // A null token throws inside the try and results in false.
                    return m_Stream.Contains(token.m_DriverData);
                }
                catch
                {
                }
                return false;
            }
        }

        public enumQualityFeatures QualityFeatures
        {
            get { return enumQualityFeatures.None; }
        }

        public enumImageFeatures ImageFeatures
        {
            get { return enumImageFeatures.None; }
        }

        public void Config(TTokenId token, TStreamConfig config)
        {
            lock (m_Stream)
            {
                try
                {
                    // Unknown tokens and failures while applying the config are silently ignored.
                    if (!m_Stream.Contains(token.m_DriverData))
                    {
                        return;
                    }
                    CACTiMediaControl media = (CACTiMediaControl)m_Stream[token.m_DriverData];
                    media.SetStreamConfig(config);
                }
                catch
                {
                }
            }
        }

        public TStreamConfig Config(TTokenId token)
        {
            lock (m_Stream)
            {
                try
                {
                    // Returns null both for an unknown token and when reading the config throws.
                    if (!m_Stream.Contains(token.m_DriverData))
                    {
                        return null;
                    }
                    CACTiMediaControl media = (CACTiMediaControl)m_Stream[token.m_DriverData];
                    return media.GetStreamConfig();
                }
                catch
                {
                    return null;
                }
            }
        }

        public void SequenceAction(TTokenId TokenId, uint SequenceNo, enumSequenceActions Action, uint msInControl)
        {
        }

        /// <summary>
        /// Any exception in this method is swallowed and null is returned. On success the
        /// in-control notification is raised on every call, including when an existing token is
        /// reused.
        /// </summary>
        public TTokenId CanBeUsedAsCamera(DeviceInfo Cam, uint Priority, object EVData, uint SeekCrit)
        {
            lock (m_Stream)
            {
                try
                {
                    TTokenId cameraToken = null;
                    bool needsPtz = false;
                    // Among streams for this host, an existing camera token is reused; if several
                    // streams have one, the last one enumerated wins. Any stream without a token
                    // sets needsPtz.
                    foreach (CACTiMediaControl media in m_Stream.Values)
                    {
                        if (media.m_HostName != null && media.m_HostName.Equals(m_HostName))
                        {
                            if (media.m_CameraToken != null)
                            {
                                cameraToken = media.m_CameraToken;
                            }
                            else
                            {
                                needsPtz = true;
                            }
                        }
                    }
                    // When no matching stream has a token yet, a new Camera token is created from
                    // Cam.ID.
                    if (cameraToken == null)
                    {
                        TDevice device = new TDevice(TDevice.enumDeviceUnit.Camera, TDevice.enumDeviceObject.Camera);
                        cameraToken = new TTokenId(this, EVData, Cam.ID, device);
                    }
                    // Example: two streams for this host, A with token T and B with none. A yields
                    // cameraToken = T, and B sets needsPtz. In the second pass, ConnectPTZ runs
                    // only for B, and both A and B end up holding T.
                    if (needsPtz)
                    {
                        foreach (CACTiMediaControl media in m_Stream.Values)
                        {
                            if (media.m_HostName != null && media.m_HostName.Equals(m_HostName))
                            {
                                if (media.m_CameraToken == null)
                                {
                                    media.ConnectPTZ();
                                }
                                media.m_CameraToken = cameraToken;
                            }
                        }
                    }
                    if (eventDriver != null)
                    {
                        eventDriver(new TIOControl(cameraToken, cameraToken.m_DriverData, true));
                    }
                    return cameraToken;
                }
                catch
                {
                }
                return null;
            }
        }

        /// <summary>
        /// Only sends the release notification. The camera token stays attached to its streams, so
        /// IsInPTZControl and PTZ commands keep working for it.
        /// </summary>
        public void ReleaseCamera(TTokenId token)
        {
            lock (m_Stream)
            {
                if (eventDriver != null)
                {
                    eventDriver(new TIOControl(token, token.m_DriverData, false));
                }
            }
        }

        public bool IsInPTZControl(TTokenId token)
        {
            lock (m_Stream)
            {
                try
                {
                    foreach (CACTiMediaControl media in m_Stream.Values)
                    {
                        // Matches on m_DriverData, not on the token reference, so an equal
                        // driver-data key from another token instance also matches.
                        if (media.m_CameraToken != null && media.m_CameraToken.m_DriverData.Equals(token.m_DriverData))
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Each PTZ method below uses this pattern: only the first stream whose camera token
        /// matches is driven, and an unmatched token or any exception leaves the call as a silent
        /// no-op.
        /// </summary>
        public void PanTilt(TTokenId token, int Pan, int Tilt)
        {
            lock (m_Stream)
            {
                try
                {
                    foreach (CACTiMediaControl media in m_Stream.Values)
                    {
                        if (media.m_CameraToken != null && media.m_CameraToken.m_DriverData.Equals(token.m_DriverData))
                        {
                            media.PanTilt(Pan, Tilt);
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void Zoom(TTokenId token, int Zoom)
        {
            lock (m_Stream)
            {
                try
                {
                    foreach (CACTiMediaControl media in m_Stream.Values)
                    {
                        if (media.m_CameraToken != null && media.m_CameraToken.m_DriverData.Equals(token.m_DriverData))
                        {
                            media.Zoom(Zoom);
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void Focus(TTokenId token, enumCamFocus Focus)
        {
            lock (m_Stream)
            {
                try
                {
                    foreach (CACTiMediaControl media in m_Stream.Values)
                    {
                        if (media.m_CameraToken != null && media.m_CameraToken.m_DriverData.Equals(token.m_DriverData))
                        {
                            media.Focus(Focus);
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void Iris(TTokenId token, enumCamIris Iris)
        {
            lock (m_Stream)
            {
                try
                {
                    foreach (CACTiMediaControl media in m_Stream.Values)
                    {
                        if (media.m_CameraToken != null && media.m_CameraToken.m_DriverData.Equals(token.m_DriverData))
                        {
                            media.Iris(Iris);
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void Position(TTokenId token, enumCamPosition CamPosition, uint Pos, uint msInControl)
        {
            lock (m_Stream)
            {
                try
                {
                    foreach (CACTiMediaControl media in m_Stream.Values)
                    {
                        if (media.m_CameraToken != null && media.m_CameraToken.m_DriverData.Equals(token.m_DriverData))
                        {
                            // CamPosition and Pos are passed to the stream's Preset unchanged;
                            // msInControl is not used.
                            media.Preset(CamPosition, Pos);
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void AutoPan(TTokenId token, uint Speed, uint msInControl)
        {
            lock (m_Stream)
            {
                try
                {
                    foreach (CACTiMediaControl media in m_Stream.Values)
                    {
                        if (media.m_CameraToken != null && media.m_CameraToken.m_DriverData.Equals(token.m_DriverData))
                        {
                            // This overload forwards a speed, while the overload below forwards a
                            // limit value for the same media call name.
                            media.AutoPan(Speed);
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void AutoPan(TTokenId token, enumCamLimit Limit, uint msInControl)
        {
            lock (m_Stream)
            {
                try
                {
                    foreach (CACTiMediaControl media in m_Stream.Values)
                    {
                        if (media.m_CameraToken != null && media.m_CameraToken.m_DriverData.Equals(token.m_DriverData))
                        {
                            media.AutoPan(Limit);
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void DayNight(TTokenId token, enumCamDayNight DNA, uint msInControl)
        {
            lock (m_Stream)
            {
                try
                {
                    foreach (CACTiMediaControl media in m_Stream.Values)
                    {
                        if (media.m_CameraToken != null && media.m_CameraToken.m_DriverData.Equals(token.m_DriverData))
                        {
                            media.DayNight(DNA);
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void BackLight(TTokenId token, bool OnOff, uint msInControl)
        {
            lock (m_Stream)
            {
                try
                {
                    foreach (CACTiMediaControl media in m_Stream.Values)
                    {
                        if (media.m_CameraToken != null && media.m_CameraToken.m_DriverData.Equals(token.m_DriverData))
                        {
                            media.BackLight(OnOff);
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void CamMenu(TTokenId token, enumCamMenu MenuItem, uint msInControl)
        {
            lock (m_Stream)
            {
                try
                {
                    foreach (CACTiMediaControl media in m_Stream.Values)
                    {
                        if (media.m_CameraToken != null && media.m_CameraToken.m_DriverData.Equals(token.m_DriverData))
                        {
                            media.Menu(MenuItem);
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public void Aux(TTokenId token, uint Pin, enumPinState state, uint msInControl)
        {
            lock (m_Stream)
            {
                try
                {
                    foreach (CACTiMediaControl media in m_Stream.Values)
                    {
                        if (media.m_CameraToken != null && media.m_CameraToken.m_DriverData.Equals(token.m_DriverData))
                        {
                            media.Aux(Pin, state);
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public enumCameraFeatures CameraFeatures
        {
            // A fixed flag combination, the same for every connection and not read from the
            // device.
            get { return (enumCameraFeatures)4094; }
        }

        public void IORequestCamera(uint Cam)
        {
        }

        public enumConnectionParms ConnectionParms
        {
            // A fixed flag combination that does not depend on what Connect received.
            get { return (enumConnectionParms)29; }
        }

        public IPEndPoint IP
        {
            get { return m_TargetEP; }
        }

        public uint DeviceIdx
        {
            // Matches the only device index that Connect accepts.
            get { return 0; }
        }

        public System.Guid Guid
        {
            get { return m_Guid; }
        }

        public string Name
        {
            get { return "Zaltevo Video Encoder"; }
        }

        public string[] Devices
        {
            get { return new string[] { "Zaltevo Video Encoder" }; }
        }

        public string Info
        {
            get { return "Zaltevo Video Encoder"; }
        }

        /// <summary>
        /// Runs before the first Active pin of a start event, so the box status and pin snapshots
        /// reach listeners ahead of that pin event.
        /// </summary>
        private void SendBoxStatusOk(int Box)
        {
            if (m_BoxStatusSent)
            {
                return;
            }
            // Adopts the first box number seen unless CanBeUsedAsOutput has already set one. Later
            // calls cannot change it because of m_BoxStatusSent.
            if (m_ACTiMediaEvent.m_Box == 0)
            {
                m_ACTiMediaEvent.m_Box = (uint)Box;
            }
            TDevice device = new TDevice(TDevice.enumDeviceUnit.Camera, TDevice.enumDeviceObject.IOBox);
            TTokenId boxToken = new TTokenId(this, null, m_ACTiMediaEvent.m_Box, device);
            // The snapshot reports all 64 digital and motion inputs as inactive, while outputs are
            // reported from the wrapper's current output pin array.
            bool[] pins = new bool[64];
            for (int i = 0; i < pins.Length; i++)
            {
                pins[i] = false;
            }
            if (eventDriver != null)
            {
                eventDriver(new TIOBoxStatus(boxToken, enumBoxStatus.Ok));
                eventDriver(new TIOPins(boxToken, enumDirection.Input, 0, pins, enumPinType.Digital));
                eventDriver(new TIOPins(boxToken, enumDirection.Input, 0, pins, enumPinType.Motion));
                eventDriver(new TIOPins(boxToken, enumDirection.Output, 0, m_ACTiMediaEvent.m_OutputPinArray, enumPinType.Digital));
            }
            // Set even when eventDriver is null, so in that case the announcement is skipped
            // permanently rather than deferred.
            m_BoxStatusSent = true;
        }

        public void Simulate(TTokenId TokenId, uint Pin, enumPinType PinType, enumPinState state)
        {
            if (eventDriver != null)
            {
                // Echoes the requested pin state to listeners without touching the device or the
                // input masks.
                eventDriver(new TIOPin(TokenId, Pin, PinType, state, 50));
            }
        }

        public TTokenId CanBeUsedAsInput(uint Box, uint Pin, TDevice Device, uint Priority, object EVData, uint SeekCrit)
        {
            // Locks on the instance, separate from the stream and output locks.
            lock (this)
            {
                // A repeat request with the same EVData returns the cached token and raises no
                // second in-control notification, even if Box or Device differ.
                if (inputs.Contains(EVData))
                {
                    return (TTokenId)inputs[EVData];
                }
                TTokenId inputToken = new TTokenId(this, EVData, Box, Device);
                inputs.Add(EVData, inputToken);
                if (eventDriver != null)
                {
                    eventDriver(new TIOControl(inputToken, inputToken.m_DriverData, true));
                }
                return inputToken;
            }
        }

        /// <summary>
        /// Builds a fresh IOBox token from the box number given by the callback for each event. It
        /// invokes eventDriver without a null check, so every caller checks it first.
        /// </summary>
        private void SendPin(int box, int pin, enumPinType pinType, enumPinState state)
        {
            TDevice device = new TDevice(TDevice.enumDeviceUnit.Camera, TDevice.enumDeviceObject.IOBox);
            TTokenId boxToken = new TTokenId(this, null, (uint)box, device);
            eventDriver(new TIOPin(boxToken, (uint)pin, pinType, state, 50));
        }

        private void OnDIEventStart(string IPAddr, int BoxNo, int InpNo)
        {
            MyDebug("OnDiEventStart: BoxNo=" + BoxNo.ToString() + ", InpNo=" + InpNo.ToString());
            // A zero or negative mask returns early without reporting any pin as dropped. Release
            // on the device side arrives through OnDIEventEnd.
            if (!m_HostName.Equals(IPAddr) || eventDriver == null || InpNo <= 0)
            {
                return;
            }
            // raised holds the bits set in the new mask but not in the old one. Example: oldDIMask
            // = 0001 and InpNo = 0110 gives raised = (0111) & 0110 = 0110, so pins 1 and 2 are
            // reported Active.
            int raised = (InpNo ^ oldDIMask) & InpNo;
            for (int pin = 0; pin < 8; pin++)
            {
                if (((1 << pin) & raised) > 0)
                {
                    SendBoxStatusOk(BoxNo);
                    SendPin(BoxNo, pin, enumPinType.Digital, enumPinState.Active);
                }
            }
            oldDIMask |= raised;
            // After the merge, dropped holds the bits that were active but are absent from the new
            // mask. Continuing the example: oldDIMask = 0111, and dropped = (0110 ^ 0111) & 0111 =
            // 0001, so pin 0 goes Inactive and the mask ends at 0110.
            int dropped = (InpNo ^ oldDIMask) & oldDIMask;
            for (int pin = 0; pin < 8; pin++)
            {
                int bit = 1 << pin;
                if ((bit & dropped) > 0)
                {
                    SendPin(BoxNo, pin, enumPinType.Digital, enumPinState.Inactive);
                    oldDIMask &= ~bit;
                }
            }
        }

        private void OnDIEventEnd(string IPAddr, int BoxNo, int InpNo)
        {
            MyDebug("OnDiEventEnd: BoxNo=" + BoxNo.ToString() + ", InpNo=" + InpNo.ToString());
            // Returns early when nothing is active, so a redundant end event sends nothing.
            if (!m_HostName.Equals(IPAddr) || oldDIMask <= 0)
            {
                return;
            }
            if (eventDriver != null)
            {
                for (int pin = 0; pin < 8; pin++)
                {
                    if (((1 << pin) & oldDIMask) > 0)
                    {
                        SendPin(BoxNo, pin, enumPinType.Digital, enumPinState.Inactive);
                    }
                }
            }
            // Cleared even when there was no listener to notify, so the next start event reports
            // every set bit as newly raised.
            oldDIMask = 0;
        }

        private void OnMDEventStart(string IPAddr, int CamNo, int MDStatus)
        {
            MyDebug("OnMDEventStart: CamNo=" + CamNo.ToString() + ", MDStatus=" + MDStatus.ToString());
            if (!m_HostName.Equals(IPAddr) || eventDriver == null || MDStatus <= 0)
            {
                return;
            }
            // Same edge logic as OnDIEventStart, applied to oldMDMask with CamNo as the box number
            // and Motion as the pin type.
            int raised = (MDStatus ^ oldMDMask) & MDStatus;
            for (int pin = 0; pin < 8; pin++)
            {
                if (((1 << pin) & raised) > 0)
                {
                    SendBoxStatusOk(CamNo);
                    SendPin(CamNo, pin, enumPinType.Motion, enumPinState.Active);
                }
            }
            oldMDMask |= raised;
            int dropped = (MDStatus ^ oldMDMask) & oldMDMask;
            for (int pin = 0; pin < 8; pin++)
            {
                int bit = 1 << pin;
                if ((bit & dropped) > 0)
                {
                    SendPin(CamNo, pin, enumPinType.Motion, enumPinState.Inactive);
                    oldMDMask &= ~bit;
                }
            }
        }

        private void OnMDEventEnd(string IPAddr, int CamNo, int MDStatus)
        {
            MyDebug("OnMDEventEnd: CamNo=" + CamNo.ToString() + ", MDStatus=" + MDStatus.ToString());
            if (!m_HostName.Equals(IPAddr) || oldMDMask <= 0)
            {
                return;
            }
            if (eventDriver != null)
            {
                for (int pin = 0; pin < 8; pin++)
                {
                    if (((1 << pin) & oldMDMask) > 0)
                    {
                        SendPin(CamNo, pin, enumPinType.Motion, enumPinState.Inactive);
                    }
                }
            }
            // Cleared unconditionally for the same reason as oldDIMask in OnDIEventEnd.
            oldMDMask = 0;
        }

        public void ReleaseOutput(TTokenId token)
        {
        }

        /// <summary>
        /// Every caller shares one output token. The first call fixes its EVData and Device, and
        /// later calls get that token back whatever Box and Pin they pass. The lock throws if
        /// Connect has not run.
        /// </summary>
        public TTokenId CanBeUsedAsOutput(DeviceInfo Box, uint Pin, TDevice Device, uint Priority, object EVData, uint SeekCrit)
        {
            MyDebug("ACTiVideoServer CanBeUsedAsOutput: Box=" + Box.ID.ToString() + ", Pin=" + Pin.ToString());
            lock (m_ACTiMediaEvent)
            {
                if (m_ACTiMediaEvent.m_OutputToken == null)
                {
                    // The first box number wins, whether it comes from here or from
                    // SendBoxStatusOk.
                    if (m_ACTiMediaEvent.m_Box == 0)
                    {
                        m_ACTiMediaEvent.m_Box = Box.ID;
                    }
                    m_ACTiMediaEvent.m_OutputToken = new TTokenId(this, EVData, m_ACTiMediaEvent.m_Box, Device);
                }
                return m_ACTiMediaEvent.m_OutputToken;
            }
        }

        public bool IsInOutputControl(TTokenId token)
        {
            lock (m_ACTiMediaEvent)
            {
                // Ownership is decided by equal m_DriverData, so any token with the same driver
                // data counts as in control.
                return m_ACTiMediaEvent.m_OutputToken != null
                    && m_ACTiMediaEvent.m_OutputToken.m_DriverData.Equals(token.m_DriverData);
            }
        }

        public void IORequestOutput(uint Box, TDevice.enumDeviceUnit Unit)
        {
        }

        public void Activate(TTokenId token, uint Pin, enumPinState state, uint msInControl)
        {
            MyDebug("ACTiVideoServer Activate: Pin=" + Pin.ToString() + ", state=" + state.ToString());
            lock (m_ACTiMediaEvent)
            {
                // Requests are ignored unless the shared output token exists and matches the
                // caller's driver data.
                if (m_ACTiMediaEvent.m_OutputToken == null)
                {
                    return;
                }
                if (!m_ACTiMediaEvent.m_OutputToken.m_DriverData.Equals(token.m_DriverData))
                {
                    return;
                }
                // The in-control notification is sent once, on the first accepted Activate, and is
                // not repeated afterwards.
                if (!m_ACTiMediaEvent.m_OutputInCtrlSent)
                {
                    if (eventDriver != null)
                    {
                        eventDriver(new TIOControl(token, token.m_DriverData, true));
                    }
                    m_ACTiMediaEvent.m_OutputInCtrlSent = true;
                }
                // Out-of-range pins are dropped after that notification, so an invalid pin can
                // still mark the output as in control.
                if (Pin >= m_ACTiMediaEvent.m_OutputPinArray.Length)
                {
                    return;
                }
                bool changed;
                // The pin is written to the device on every call, but changed records whether the
                // stored state flipped. Example: activating pin 2 when it is already true sends
                // SetOutput(2, 1) again but produces no snapshot.
                if (state == enumPinState.Active)
                {
                    changed = !m_ACTiMediaEvent.m_OutputPinArray[Pin];
                    m_ACTiMediaEvent.m_OutputPinArray[Pin] = true;
                    m_ACTiMediaEvent.SetOutput((short)Pin, 1);
                }
                else
                {
                    changed = m_ACTiMediaEvent.m_OutputPinArray[Pin];
                    m_ACTiMediaEvent.m_OutputPinArray[Pin] = false;
                    m_ACTiMediaEvent.SetOutput((short)Pin, 0);
                }
                // A snapshot of the whole output pin array is published only when the requested
                // state differs from the stored one.
                if (changed && eventDriver != null)
                {
                    TDevice device = new TDevice(TDevice.enumDeviceUnit.Camera, TDevice.enumDeviceObject.IOBox);
                    TTokenId boxToken = new TTokenId(this, null, m_ACTiMediaEvent.m_Box, device);
                    eventDriver(new TIOPins(boxToken, enumDirection.Output, 0, m_ACTiMediaEvent.m_OutputPinArray, enumPinType.Digital));
                }
            }
        }
    }
}
