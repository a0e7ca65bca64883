/*
 * Drives playback of recordings from an ACTi NVR through one ActiveX unified control per instance,
 * and raises connection and clip-saved notifications to the driver layer. StartPlayback or
 * SlideRecordedFile configures the control and calls Connect. The result arrives asynchronously in
 * OnConnect, which starts the stream and calls Play. OnPlay then seeks to the requested start
 * time, and OnTimeCode tracks the current play time. Because control events carry only the sender,
 * a static map from each control to its PlaybackContext lets handlers find the owning instance and
 * its caller-supplied CustomData. GoToNextFile walks the recording list in a cycle, and
 * SaveRecordedFile records a clip for a fixed number of minutes.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using AxnvUnifiedControlLib;
using Zaltevo.EasyView.Enums;

namespace Zaltevo.EasyView.Driver.ACTi_NVR
{
  // Context class to map between AxnvUnifiedControl and CACTi_NVRPlayback instance
  internal class PlaybackContext
  {
    /// <summary>
    /// Pairs a playback instance with the opaque CustomData that is handed back in
    /// eventConnectionStatus callbacks.
    /// </summary>
    internal PlaybackContext(CACTi_NVRPlayback PlaybackInstance, object CustomData)
    {
      m_PlaybackInstance = PlaybackInstance;
      m_CustomData = CustomData;
    }

    internal object CustomData { get { return m_CustomData; } }
    internal CACTi_NVRPlayback PlaybackInstance { get { return m_PlaybackInstance; } }

    private object m_CustomData = null;
    private CACTi_NVRPlayback m_PlaybackInstance = null;
  }

  public class CACTi_NVRPlayback
  {
    public delegate void VideoClipEventHandler(TTokenId token);
    public delegate void delegateConnectionStatus(bool Connected, object CustomData);

    private AxnvUnifiedControlLib.AxnvUnifiedControl m_Acti_NVRCtrl = null;
    private CACTi_NVR m_ACTi_NVR = null;
    private string m_NvrIpAddr = "";
    private string m_NvrName = "";
    private string m_NvrPassword = "";
    private bool m_Connecting = false;

    public TTokenId m_CameraToken;
    public System.Net.IPAddress m_CameraIpAddr;
    public TTokenId m_PlaybackToken;
    public CNVRRecordingList m_RecordingList = null;
    public long m_FileDuration = 0;
    public int m_FileTimezone = 0;
    public enumPlayBackStates m_PlaybackState = enumPlayBackStates.NotInit;
    public int m_RecordingListIndex = 0;
    public System.DateTime m_StartTime = new System.DateTime(0);
    public string m_Filename = "";
    public System.DateTime m_FileStartTime = new System.DateTime(0);
    public System.DateTime m_FileEndTime = new System.DateTime(0);

    private TStreamConfig m_StreamConfig = new TStreamConfig();
    private System.Timers.Timer m_SaveRecordedFileTimer = new System.Timers.Timer();
    private bool m_IgnoreGoToNextFile = false;
    public string m_EVConfigCameraName = "";

    // Declare an event to get updates on play-back time etc
    public event VideoClipEventHandler m_OnVideoClipEvent;

    public delegateConnectionStatus eventConnectionStatus = null;

    // Construction
    public CACTi_NVRPlayback(CACTi_NVR Parent, System.Windows.Forms.Control StreamParent, string Name, string Password, string Address, object CustomData)
    {
      // Handlers are attached before Connect can ever be called, so no OnConnect or OnPlay event
      // can be missed.
      m_Acti_NVRCtrl = new AxnvUnifiedControlLib.AxnvUnifiedControl();
      m_Acti_NVRCtrl.OnPlay += new AxnvUnifiedControlLib._DnvUnifiedControlEvents_OnPlayEventHandler(this.OnPlay);
      m_Acti_NVRCtrl.OnTimeCode += new AxnvUnifiedControlLib._DnvUnifiedControlEvents_OnTimeCodeEventHandler(this.OnTimeCode);
      m_Acti_NVRCtrl.OnSaveImage += new AxnvUnifiedControlLib._DnvUnifiedControlEvents_OnSaveImageEventHandler(this.OnSaveImage);
      m_Acti_NVRCtrl.OnConnect += new AxnvUnifiedControlLib._DnvUnifiedControlEvents_OnConnectEventHandler(this.OnConnect);

      m_ACTi_NVR = Parent;
      m_Acti_NVRCtrl.Parent = StreamParent;
      m_NvrName = Name;
      m_NvrPassword = Password;
      m_NvrIpAddr = Address;
      // The recording timer calls the control: on the control's thread
      m_SaveRecordedFileTimer.SynchronizingObject = m_Acti_NVRCtrl;

      // Add to Playback context instance mapper
      lock (m_ContextList)
        m_ContextList.Add(m_Acti_NVRCtrl, new PlaybackContext(this, CustomData));
    }

    // Destruction
    public void Dispose()
    {
      // Tear-down runs in this order: timer, map entry, content, stream, network. Errors are
      // swallowed, and the control is disposed and nulled in finally even if an earlier step
      // threw.
      if (m_Acti_NVRCtrl != null)
        lock (m_Acti_NVRCtrl)
        {
          try
          {
            m_SaveRecordedFileTimer.Dispose();

            // Remove from Playback context instance mapper
            lock (m_ContextList)
              if (m_ContextList.ContainsKey(m_Acti_NVRCtrl))
                m_ContextList.Remove(m_Acti_NVRCtrl);

            if (m_Acti_NVRCtrl.ContentStatus != (int)CTRL_CONTENT_STATUS.CTRL_CONTENT_STATUS_IDLE)
              m_Acti_NVRCtrl.Stop();

            if (m_Acti_NVRCtrl.ContentStatus > (int)CTRL_CONTENT_STATUS.CTRL_CONTENT_STATUS_IDLE)
              m_Acti_NVRCtrl.StopStream();

            if (m_Acti_NVRCtrl.NetworkStatus > (int)CTRL_NETWORK_STATUS.CTRL_NETWORK_STATUS_OFF)
              m_Acti_NVRCtrl.Disconnect();
          }
          catch
          {
          }
          finally
          {
            try
            {
              m_Acti_NVRCtrl.Dispose();
              m_Acti_NVRCtrl = null;
            }
            catch
            {
            }
          }
        }
    }

    private void MyDebug(String str)
    {
    }

    /// <summary>
    /// Fails if called after Dispose, because m_Acti_NVRCtrl is then null.
    /// </summary>
    public System.Drawing.Rectangle Bounds { get { return m_Acti_NVRCtrl.Bounds; } }

    public void SetLocation(int Left, int Top, int Right, int Bottom)
    {
      // Converts edge coordinates to a width and height. For example, Left 10 and Right 330 give a
      // width of 320.
      m_Acti_NVRCtrl.SetBounds(Left, Top, (Right - Left), (Bottom - Top));
    }

    private System.Threading.Timer m_ConnectionTimeout = null;

    /// <summary>
    /// Sets up the control for an ASE session on m_Filename and starts the connection. It returns
    /// false only if a property setter or Connect throws. Success here means the connect was
    /// issued, not that it completed, because that is reported later in OnConnect or
    /// OnConnectionTimeout.
    /// </summary>
    private bool StartPlaybackExecute()
    {
      try
      {
        // A new session always starts unpaused, so IsPaused reflects the fresh stream.
        playbackPaused = false;
        m_Acti_NVRCtrl.ID = 1;
        m_Acti_NVRCtrl.MediaType = (int)CtrlMediaType.CTRL_MEDIA_TYPE_ASE;
        m_Acti_NVRCtrl.MediaSource = m_Filename;
        m_Acti_NVRCtrl.ASEMediaSource = m_NvrIpAddr;
        m_Acti_NVRCtrl.ASEMediaUserName = m_NvrName;
        m_Acti_NVRCtrl.ASEMediaPassword = m_NvrPassword;
        m_Acti_NVRCtrl.ASEControlPort = 0x17f1;
        m_Acti_NVRCtrl.ASEStreamingPort = 0x17f2;
        m_Acti_NVRCtrl.EnableASE = true;
        m_Acti_NVRCtrl.StretchToFit = 1;
        m_Acti_NVRCtrl.CodecType = 0;
        m_Acti_NVRCtrl.AutoReconnect = 1;
        m_Acti_NVRCtrl.DisplayTitleBar(0);
        // Start a 5 s timer to be able to detect hung NVR connections
        m_ConnectionTimeout = new Timer(new TimerCallback(this.OnConnectionTimeout), m_Acti_NVRCtrl, 5000, Timeout.Infinite);
        m_Acti_NVRCtrl.Connect((int)CtrlConnectionType.CTRL_CONNECT_TYPE_ASE);
      }
      catch
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Completes the asynchronous connect started by StartPlaybackExecute. It reports the outcome,
    /// then starts the stream and plays. Either status check that finds the network off stops the
    /// chain there.
    /// </summary>
    private void OnConnect(object sender, _DnvUnifiedControlEvents_OnConnectEvent e)
    {
      if (sender is AxnvUnifiedControlLib.AxnvUnifiedControl)
      {
        AxnvUnifiedControl pCtrl = (AxnvUnifiedControl)sender;

        // Find PlayBack instance pointer from object to driver instance mapper
        PlaybackContext Context = null;
        lock (m_ContextList)
          if (m_ContextList.ContainsKey(pCtrl))
            Context = m_ContextList[pCtrl];

        // Connection completed in any event, stop the hung connection timer
        if (Context != null && Context.PlaybackInstance.m_ConnectionTimeout != null)
          Context.PlaybackInstance.m_ConnectionTimeout.Dispose();

        // Connected means a NetworkStatus above OFF, and the caller's CustomData from the context
        // goes with it.
        if (eventConnectionStatus != null && Context != null)
          eventConnectionStatus(pCtrl.NetworkStatus > (int)CTRL_NETWORK_STATUS.CTRL_NETWORK_STATUS_OFF, Context.CustomData);

        // Stream connect failed: reported above, not thrown back into the control
        if (pCtrl.NetworkStatus <= (int)CTRL_NETWORK_STATUS.CTRL_NETWORK_STATUS_OFF)
          return;

        // StartStream can drop the connection, so NetworkStatus is checked again before Play.
        pCtrl.StartStream();
        if (pCtrl.NetworkStatus <= (int)CTRL_NETWORK_STATUS.CTRL_NETWORK_STATUS_OFF)
          return;

        if (Context != null)
        {
          // Both flags are set before Play so that OnPlay sees m_Connecting. GoToNextFile stays
          // suppressed until OnTimeCode reports a time inside the new file.
          Context.PlaybackInstance.m_Connecting = true;
          Context.PlaybackInstance.m_IgnoreGoToNextFile = true;
        }
        pCtrl.Play();
      }
    }

    /// <summary>
    /// Runs on a thread-pool thread five seconds after the connect starts, unless OnConnect has
    /// disposed the timer first. It reads the status under the control's lock. CustomData stays
    /// null if the control is gone from the map, has no OCX, or nobody listens, and then nothing is
    /// reported.
    /// </summary>
    private void OnConnectionTimeout(object Ctrl)
    {
      if (Ctrl is AxnvUnifiedControlLib.AxnvUnifiedControl)
      {
        AxnvUnifiedControlLib.AxnvUnifiedControl pCtrl = (AxnvUnifiedControlLib.AxnvUnifiedControl)Ctrl;

        int Status = 0;
        object CustomData = null;

        lock (pCtrl)
        {
          try
          {
            if (eventConnectionStatus != null && pCtrl.GetOcx() != null)
            {
              // Find PlayBack instance pointer from object to driver instance mapper
              PlaybackContext Context = null;
              lock (m_ContextList)
                if (m_ContextList.ContainsKey(pCtrl))
                {
                  Context = m_ContextList[pCtrl];
                  Status = pCtrl.NetworkStatus;
                  CustomData = Context.CustomData;
                }
            }
          }
          catch
          {
          }
        }
        // Lock not held when driver layer call is issued
        if (CustomData != null)
          eventConnectionStatus(Status > (int)CTRL_NETWORK_STATUS.CTRL_NETWORK_STATUS_OFF, CustomData);
      }
    }

    /// <summary>
    /// Stores StartTime before connecting, because OnPlay uses it to seek once playback begins. If
    /// the connect cannot be issued, this method throws.
    /// </summary>
    public void StartPlayback(System.DateTime StartTime)
    {
      MyDebug("ACTi NVRCtrl StartPlayback started, NetworkStatus=" + m_Acti_NVRCtrl.NetworkStatus + ", ContentStatus=" + m_Acti_NVRCtrl.ContentStatus);
      MyDebug("  StartTime=" + StartTime + ", Filename=" + m_Filename + ", FileStartTime=" + m_FileStartTime + ", FileEndTime=" + m_FileEndTime + ", Duration=" + m_FileDuration);
      m_StartTime = StartTime;

      if (!StartPlaybackExecute())
        throw new Exception("Failed to connect");

      MyDebug("ACTi NVRCtrl StartPlayback done, NetworkStatus=" + m_Acti_NVRCtrl.NetworkStatus + ", ContentStatus=" + m_Acti_NVRCtrl.ContentStatus);
    }

    /// <summary>
    /// Recording is stopped first so the clip timer cannot fire against a stream that is being torn
    /// down.
    /// </summary>
    public void StopPlayback()
    {
      if (m_Acti_NVRCtrl == null)
        return;
      MyDebug("ACTi NVRCtrl StopPlayback started, NetworkStatus=" + m_Acti_NVRCtrl.NetworkStatus + ", ContentStatus=" + m_Acti_NVRCtrl.ContentStatus);

      if (m_Acti_NVRCtrl != null)
      {
        StopSaveRecordedFile();

        if (m_Acti_NVRCtrl.ContentStatus != (int)CTRL_CONTENT_STATUS.CTRL_CONTENT_STATUS_IDLE)
          m_Acti_NVRCtrl.Stop();

        if (m_Acti_NVRCtrl.ContentStatus != (int)CTRL_CONTENT_STATUS.CTRL_CONTENT_STATUS_IDLE)
          m_Acti_NVRCtrl.StopStream();

        if (m_Acti_NVRCtrl.NetworkStatus > (int)CTRL_NETWORK_STATUS.CTRL_NETWORK_STATUS_OFF)
          m_Acti_NVRCtrl.Disconnect();

      }

      MyDebug("ACTi NVRCtrl StopPlayback done, NetworkStatus=" + m_Acti_NVRCtrl.NetworkStatus + ", ContentStatus=" + m_Acti_NVRCtrl.ContentStatus);
    }

    private bool playbackPaused=false;    
  
    public bool IsPaused()
    {
      return playbackPaused;
    }

    /// <summary>
    /// Rate and direction are reset to 1x forward before pausing, so whatever later calls Play
    /// resumes at normal speed.
    /// </summary>
    public void Pause()
    {
      m_Acti_NVRCtrl.SetPlayRate((int)CtrlPlayRate.CTRL_PLAY_RATE_1X);
      m_Acti_NVRCtrl.SetPlayDirection((short)CtrlPlayDirection.CTRL_PLAY_FORWARD);
      m_Acti_NVRCtrl.Pause();
      playbackPaused = true;
    }

    /// <summary>
    /// Only the sign of FrameStep is used: zero or positive passes 1 to PlayByFrame, negative
    /// passes 0. Playback is paused first if it is running.
    /// </summary>
    public void FrameByFramePlayback(int FrameStep)
    {
      if (!playbackPaused)
        Pause();

      if (FrameStep >= 0)
        m_Acti_NVRCtrl.PlayByFrame(1);
      else
        m_Acti_NVRCtrl.PlayByFrame(0);
    }

    /// <summary>
    /// Speed 1 selects 1x. Any other non-negative value, including 0 and 4, selects 2x. Any
    /// negative value plays backward at 2x. Play is called only when resuming from pause.
    /// </summary>
    public void FastPlayback(int Speed)
    {
      // Speed is relative normal, i.e 1 means normal, 2 means times 2 etc
      if (Speed >= 0)
      {
        // Fast forward
        m_Acti_NVRCtrl.SetPlayDirection((short)CtrlPlayDirection.CTRL_PLAY_FORWARD);
        if (Speed == 1)
          m_Acti_NVRCtrl.SetPlayRate((int)CtrlPlayRate.CTRL_PLAY_RATE_1X);
        else
          m_Acti_NVRCtrl.SetPlayRate((int)CtrlPlayRate.CTRL_PLAY_RATE_2X);
      }
      else
      {
        // Reverse
        m_Acti_NVRCtrl.SetPlayDirection((short)CtrlPlayDirection.CTRL_PLAY_BACKWARD);
        m_Acti_NVRCtrl.SetPlayRate((int)CtrlPlayRate.CTRL_PLAY_RATE_2X);
      }
      if (playbackPaused)
        m_Acti_NVRCtrl.Play();
      playbackPaused = false;
    }

    /// <summary>
    /// Requires m_RecordingList to hold at least one entry. From the last entry, the index wraps to
    /// 0, so with three files the order is 0, 1, 2, 0.
    /// </summary>
    public void GoToNextFile()
    {
      MyDebug("ACTi NVRCtrl GoToNextFile:");
      // This function is called when NVR connection is lost. This will normally happen when current file playback has completed.
      if (m_IgnoreGoToNextFile)
        return;

      if (m_Acti_NVRCtrl.ContentStatus > (int)CTRL_CONTENT_STATUS.CTRL_CONTENT_STATUS_IDLE)
        m_Acti_NVRCtrl.Stop();

      if (m_Acti_NVRCtrl.ContentStatus > (int)CTRL_CONTENT_STATUS.CTRL_CONTENT_STATUS_IDLE)
        m_Acti_NVRCtrl.StopStream();

      if (m_Acti_NVRCtrl.NetworkStatus > (int)CTRL_NETWORK_STATUS.CTRL_NETWORK_STATUS_OFF)
        m_Acti_NVRCtrl.Disconnect();

      // Increase recording list index and wrap around file from last to start
      m_RecordingListIndex++;
      if (m_RecordingListIndex >= m_RecordingList.List.Count)
        m_RecordingListIndex = 0;

      CNVRRecording Recording = (CNVRRecording)m_RecordingList.List[m_RecordingListIndex];
      m_Filename = Recording.filelocation;
      m_FileStartTime = Recording.starttime;
      m_FileEndTime = Recording.endtime;
      // The duration is whole seconds. For example, a file running from 10:00:00 to 10:15:00 gives
      // 900.
      m_FileDuration = (m_FileEndTime.Ticks - m_FileStartTime.Ticks) / TimeSpan.TicksPerSecond;
      m_FileTimezone = Recording.timezone - 12;
      // Starts at the beginning of the next file, so OnPlay's seek condition (m_StartTime later
      // than m_FileStartTime) is false and no slide happens.
      m_StartTime = m_FileStartTime;
      MyDebug("  Filename=" + m_Filename + ", FileStartTime=" + m_FileStartTime + ", FileEndTime=" + m_FileEndTime + ", FileDuration=" + m_FileDuration + ", RecordingListIndex=" + m_RecordingListIndex);
      // The return value is ignored here, so a failed connect issue leaves the control
      // disconnected without any report.
      StartPlaybackExecute();
    }

    /// <summary>
    /// A time in the half-open range [m_FileStartTime, m_FileEndTime) is handled by seeking within
    /// the current file. Any other time tears the session down and reconnects to whatever the
    /// parent finds.
    /// </summary>
    public void SlideRecordedFile(System.DateTime StartTime)
    {
      MyDebug("ACTi_NVRCtrl SlideRecordedFile: StartTime=" + StartTime);
      if (StartTime.CompareTo(m_FileStartTime) >= 0 && StartTime.CompareTo(m_FileEndTime) < 0)
      {
        // We are already playing this recording, slide it
        System.DateTime TimeOrigin = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
        // SetCurrentTime takes whole seconds since 1970-01-01 from the DateTime ticks, ignoring
        // DateTime.Kind. For example, one day past the origin gives 86400.
        long seconds = (StartTime.Ticks - TimeOrigin.Ticks) / TimeSpan.TicksPerSecond;
        MyDebug("ACTi_NVRCtrl SlideRecordedFile: Inside position=" + seconds);

        // The control is paused before the seek and played at 1x after it, which also clears any
        // fast or reverse mode.
        m_Acti_NVRCtrl.Pause();
        m_Acti_NVRCtrl.SetCurrentTime((int)seconds);
        m_Acti_NVRCtrl.SetPlayRate((int)CtrlPlayRate.CTRL_PLAY_RATE_1X);
        m_Acti_NVRCtrl.Play();
        playbackPaused = false;
      }
      else
      {
        // We are not playing this recording, start a new
        MyDebug("ACTi_NVRCtrl SlideRecordedFile: Outside");
        if (m_Acti_NVRCtrl.ContentStatus > (int)CTRL_CONTENT_STATUS.CTRL_CONTENT_STATUS_IDLE)
          m_Acti_NVRCtrl.Stop();

        if (m_Acti_NVRCtrl.ContentStatus > (int)CTRL_CONTENT_STATUS.CTRL_CONTENT_STATUS_IDLE)
          m_Acti_NVRCtrl.StopStream();

        if (m_Acti_NVRCtrl.NetworkStatus > (int)CTRL_NETWORK_STATUS.CTRL_NETWORK_STATUS_OFF)
          m_Acti_NVRCtrl.Disconnect();

        // If the parent's search fails, the control stays disconnected and playback is not
        // restarted.
        if (!m_ACTi_NVR.SearchPlayback(this, StartTime))
          return;

        StartPlaybackExecute();
      }
    }

    /// <summary>
    /// Maps 1 to 12 to three-letter upper-case month names, and returns an empty string for any
    /// other value.
    /// </summary>
    private string ConvMonthToStr(int Month)
    {
      switch (Month)
      {
        case 1:
          return "JAN";
        case 2:
          return "FEB";
        case 3:
          return "MAR";
        case 4:
          return "APR";
        case 5:
          return "MAY";
        case 6:
          return "JUN";
        case 7:
          return "JUL";
        case 8:
          return "AUG";
        case 9:
          return "SEP";
        case 10:
          return "OCT";
        case 11:
          return "NOV";
        case 12:
          return "DEC";
      }
      return "";
    }

    public void SaveImageFile(string FilePath, DateTime datetime)
    {
      // Keeps the directory part, then takes the file name's text before its first dot and adds
      // .jpg. For example, dir\clip.part.raw becomes dir\clip.jpg.
      String[] strings = FilePath.Split('\\');
      String Path = "";
      for (int i = 0; i < strings.Length - 1; i++)
        Path += strings[i] + "\\";
      string Filename = strings[strings.Length - 1];
      String[] strings2 = Filename.Split('.');
      String FullFilename = Path + strings2[0] + ".jpg";

      MyDebug("ACTi NVRCtrl SaveImageFile: FileName=" + FullFilename);
      // The result comes back asynchronously in OnSaveImage.
      m_Acti_NVRCtrl.SnapShot(1, FullFilename, 0, 0, 0, 0);
    }

    /// <summary>
    /// Fires once, on the control's thread, after the clip duration. It stops the recording and
    /// then raises m_OnVideoClipEvent with the playback token.
    /// </summary>
    private void OnSaveRecordedFileTimeout(object sender, System.Timers.ElapsedEventArgs e)
    {
      MyDebug("ACTi NVRCtrl OnSaveRecordedFileTimer:");
      StopSaveRecordedFile();
      if (m_OnVideoClipEvent != null)
        m_OnVideoClipEvent(m_PlaybackToken);
    }

    public void SaveRecordedFile(string FileName, int Duration)
    {
      MyDebug("ACTi NVRCtrl SaveRecordedFile: Duration="+Duration);
      // The folder timestamp uses the last play time from OnTimeCode, not the wall clock.
      DateTime Now = m_CurrentTime;

      String Filepath = FileName + "\\";
      // When no configured camera name is set, the folder becomes IPCam followed by a space and
      // the four address octets joined by underscores. If the address is null or not four
      // dot-separated parts, the folder is just IPCam.
      if (m_EVConfigCameraName.Length > 0)
        Filepath += m_EVConfigCameraName;
      else
      {
        Filepath += "IPCam";
        try
        {
          String ip = m_CameraIpAddr.ToString();
          String[] split = ip.Split('.');
          if (split.Length == 4)
          {
            String ipstring = " " + split[0];
            ipstring += "_" + split[1];
            ipstring += "_" + split[2];
            ipstring += "_" + split[3];
            Filepath += ipstring;
          }
        }
        catch
        {
        }
      }
      // The full path is <FileName>\<camera>\yy-MM-dd\HH.mm.ss\Record.raw.
      Filepath += "\\" + Now.ToString("yy-MM-dd");
      Filepath += "\\" + Now.ToString("HH.mm.ss");
      Filepath += "\\Record.raw";

      MyDebug("  FileName=" + Filepath);
      m_Acti_NVRCtrl.RecordType = (int)CtrlRecordType.CTRL_TYPE_NORMAL;
      m_Acti_NVRCtrl.StartRecord(Filepath);
      // Duration is in minutes, so 2 gives a 120000 ms interval.
      m_SaveRecordedFileTimer.Interval = Duration * 60000;
      // StopSaveRecordedFile removes this handler again. If two saves start without a stop between
      // them, the handler is attached twice.
      m_SaveRecordedFileTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnSaveRecordedFileTimeout);
      m_SaveRecordedFileTimer.Start();
      // A paused stream is resumed at 1x forward, so the clip actually records frames.
      if (playbackPaused)
      {
        m_Acti_NVRCtrl.SetPlayDirection((short)CtrlPlayDirection.CTRL_PLAY_FORWARD);
        m_Acti_NVRCtrl.SetPlayRate((int)CtrlPlayRate.CTRL_PLAY_RATE_1X);
        m_Acti_NVRCtrl.Play();
        playbackPaused = false;
      }
    }

    public void StopSaveRecordedFile()
    {
      MyDebug("ACTi NVRCtrl StopSaveRecordedFile:");
      // A new delegate with the same target and method compares equal, so this removes the one
      // SaveRecordedFile added. If none is attached, it does nothing.
      m_SaveRecordedFileTimer.Elapsed -= new System.Timers.ElapsedEventHandler(OnSaveRecordedFileTimeout);
      m_SaveRecordedFileTimer.Stop();
      m_Acti_NVRCtrl.StopRecord();
    }

    private System.DateTime m_CurrentTime = new System.DateTime();

    /// <summary>
    /// Get current play time
    /// </summary>
    /// <returns></returns>
    public System.DateTime GetCurrentTime()
    {
      // Holds the last time parsed in OnTimeCode, or DateTime's default before any time code has
      // arrived.
      return m_CurrentTime;
    }


    // Workaround for lack of multiple instances of OCX library. Playback instance to object mapper is needed
    static private Dictionary<AxnvUnifiedControlLib.AxnvUnifiedControl, PlaybackContext> m_ContextList = new Dictionary<AxnvUnifiedControlLib.AxnvUnifiedControl, PlaybackContext>();

    /// <summary>
    /// Resumes playback at 1x after a snapshot if it was paused. Any control error here is
    /// swallowed.
    /// </summary>
    private void OnSaveImage(object sender, _DnvUnifiedControlEvents_OnSaveImageEvent e)
    {
      MyDebug("ACTi NVRCtrl OnSaveImage: File=" + e.fileName + ", Successful=" + e.successful);
      try
      {
        if (playbackPaused)
        {
          m_Acti_NVRCtrl.SetPlayRate((int)CtrlPlayRate.CTRL_PLAY_RATE_1X);
          m_Acti_NVRCtrl.Play();
          playbackPaused = false;
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Ignores time codes whose sender sits under a different parent window. If the time code does
    /// not parse, the previous m_CurrentTime is kept because the exception is swallowed.
    /// </summary>
    private void OnTimeCode(object sender, _DnvUnifiedControlEvents_OnTimeCodeEvent e)
    {
      try
      {
        if (sender is AxnvUnifiedControlLib.AxnvUnifiedControl)
        {
          AxnvUnifiedControl pCtrl = (AxnvUnifiedControl)sender;
          if (m_Acti_NVRCtrl.Parent != null)
          {
            if (m_Acti_NVRCtrl.Parent.Handle.Equals(pCtrl.Parent.Handle))
            {
              m_CurrentTime = System.DateTime.Parse(e.szTimeCode);
              // Once a reported time falls inside the current file's [start, end) range, the new
              // file is confirmed as playing, and GoToNextFile is allowed again.
              if (m_IgnoreGoToNextFile && m_CurrentTime.CompareTo(m_FileStartTime) >= 0 && m_CurrentTime.CompareTo(m_FileEndTime) < 0)
                m_IgnoreGoToNextFile = false;
            }
          }
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Acts only on the first play event after OnConnect sets m_Connecting. If the content is
    /// active and the requested start lies after the file's start, it seeks there through
    /// SlideRecordedFile's in-file branch.
    /// </summary>
    private void OnPlay(object sender, _DnvUnifiedControlEvents_OnPlayEvent e)
    {
      MyDebug("ACTi NVRCtrl OnPlay: nID=" + e.nID + ", ContentStatus=" + m_Acti_NVRCtrl.ContentStatus);
      try
      {
        if (m_Connecting)
        {
          m_Connecting = false;
          if ((m_Acti_NVRCtrl.ContentStatus > (int)CTRL_CONTENT_STATUS.CTRL_CONTENT_STATUS_IDLE) && (m_StartTime.CompareTo(m_FileStartTime) > 0))
            SlideRecordedFile(m_StartTime);
        }
      }
      catch
      {
      }
    }
  }
}
