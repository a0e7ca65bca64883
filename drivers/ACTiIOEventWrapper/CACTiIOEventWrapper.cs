/*
 * Wraps two AxnvUnifiedControl instances per device. One receives digital-input and
 * motion-detection events and re-raises them through the public events, tagged with the device
 * address and control ID; the other drives digital outputs on request. Input controls wait in a
 * static queue, and a single shared STA thread connects them one at a time, then clears itself
 * once the queue is empty. SetOutput connects the output control only when needed, and a one-shot
 * 30-second timer disconnects it once writes stop. SetOutput and the timer share an interlocked
 * flag so a write and a disconnect never overlap.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AxnvUnifiedControlLib;
using System.Threading;

namespace Zaltevo.EasyView.Driver.ACTiIOEventWrapper
{
    public class CACTiIOEventWrapper
    {
        /// <summary>
        /// Shared by all instances: the thread that connects queued input controls. It sets this
        /// back to null itself when it finds the queue empty.
        /// </summary>
        static Thread m_Thread = null;
        /// <summary>
        /// Input controls waiting to be connected. It is also the lock object that guards both the
        /// queue and the check-and-start of m_Thread.
        /// </summary>
        static List<AxnvUnifiedControl> m_InputCtrlList = new List<AxnvUnifiedControl>();

        // Input events
        private AxnvUnifiedControl m_ACTiInputEvent;
        private AxnvUnifiedControl m_ACTiOutputEvent;
        public delegate void delegateDI(string IPAddr, int BoxNo, int InpNo);
        public delegate void delegateDIEnd(string IPAddr, int BoxNo, int InpNo);
        public delegate void delegateMDStart(string IPAddr, int CamNo, int MDStatus);
        public delegate void delegateMDEnd(string IPAddr, int CamNo, int MDStatus);
        private event delegateDI m_EventDI = null;
        private event delegateDIEnd m_EventDIEnd = null;
        private event delegateMDStart m_EventMDStart = null;
        private event delegateMDEnd m_EventMDEnd = null;
        public event delegateDI DigitalInput { add { m_EventDI += value; } remove { m_EventDI -= value; } }
        public event delegateDIEnd DigitalInputEnd { add { m_EventDIEnd += value; } remove { m_EventDIEnd -= value; } }
        public event delegateMDStart MotionDetectionStart { add { m_EventMDStart += value; } remove { m_EventMDStart -= value; } }
        public event delegateMDEnd MotionDetectionEnd { add { m_EventMDEnd += value; } remove { m_EventMDEnd -= value; } }
        /// <summary>
        /// Starts m_Thread only if it exists and is still Unstarted. The constructor starts the
        /// thread itself, so in the shown code setting true otherwise does nothing, and setting
        /// false never does anything.
        /// </summary>
        public bool Active
        {
            set
            {
                if (value == true && m_Thread != null && (m_Thread.ThreadState & ThreadState.Unstarted) != 0)
                    m_Thread.Start();
            }
        }

        private string m_IPAddr = "";
        private string m_Name = "";
        private string m_Password = "";

        public TTokenId m_OutputToken;
        public bool m_OutputInCtrlSent;
        public uint m_Box;
        private System.Timers.Timer m_OutputTimer;
        /// <summary>
        /// 0 when free, 1 while SetOutput or the timer handler owns the output control. It is taken
        /// with Interlocked.CompareExchange and released by plain assignment in a finally block.
        /// </summary>
        private int m_OutputSemaphore;
        public bool[] m_OutputPinArray = new bool[64];
        /// <summary>
        /// Loop condition for WorkThread. It is set to 1 before a thread starts, then to the queue
        /// length seen before each removal, and to 0 once the queue is found empty.
        /// </summary>
        int m_Unconnected = 1;

        public CACTiIOEventWrapper(Object Sender, Control Parent, string IPAddr, string Name, string Password)
        {
            m_IPAddr = IPAddr;
            m_Name = Name;
            m_Password = Password;

            m_ACTiInputEvent = new AxnvUnifiedControl();
            m_ACTiInputEvent.Parent = Parent;
            m_ACTiInputEvent.OnDIEventEnd += new _DnvUnifiedControlEvents_OnDIEventEndEventHandler(OnDIEventEnd);
            m_ACTiInputEvent.OnDIEvent += new _DnvUnifiedControlEvents_OnDIEventEventHandler(OnDIEvent);
            m_ACTiInputEvent.OnMDEventStart += new _DnvUnifiedControlEvents_OnMDEventStartEventHandler(OnMDEventStart);
            m_ACTiInputEvent.OnMDEventEnd += new _DnvUnifiedControlEvents_OnMDEventEndEventHandler(OnMDEventEnd);
            // The input control uses MediaType 3, while SetOutput gives the output control 1. Only
            // the input control gets the event intervals and auto-reconnect settings.
            m_ACTiInputEvent.MediaType = 3;
            m_ACTiInputEvent.ID = 1;
            m_ACTiInputEvent.MediaChannel = 1;
            m_ACTiInputEvent.MediaSource = m_IPAddr;
            m_ACTiInputEvent.MediaUsername = m_Name;
            m_ACTiInputEvent.MediaPassword = m_Password;
            m_ACTiInputEvent.MulticastIP = "";
            m_ACTiInputEvent.HttpPort = 80;
            m_ACTiInputEvent.RegisterPort = 6000;
            m_ACTiInputEvent.ControlPort = 6001;
            m_ACTiInputEvent.StreamingPort = 6002;
            m_ACTiInputEvent.MulticastPort = 5000;
            m_ACTiInputEvent.DigitalInputInterval = 2;
            m_ACTiInputEvent.MotionDetectionInterval = 2;
            m_ACTiInputEvent.MotionDetectionAlertDuration = 2;
            m_ACTiInputEvent.AutoReconnect = 1;

            // Output eventer
            m_ACTiOutputEvent = new AxnvUnifiedControl();
            m_ACTiOutputEvent.Parent = Parent;
            m_OutputTimer = new System.Timers.Timer();
            m_OutputTimer.Interval = 30000;
            m_OutputTimer.AutoReset = false;
            // A Control implements ISynchronizeInvoke, so Elapsed is marshalled to the output
            // control's thread instead of a thread-pool thread. With AutoReset false, it fires
            // once per Start.
            m_OutputTimer.SynchronizingObject = m_ACTiOutputEvent;
            m_OutputTimer.Elapsed += new System.Timers.ElapsedEventHandler(OutputTimer_Elapsed);
            // The add and the liveness check share one lock with the worker's empty-queue exit. A
            // new control is therefore either picked up by a running thread or gets a fresh one.
            lock (m_InputCtrlList)
            {
                m_InputCtrlList.Add(m_ACTiInputEvent);
            
                // Create static thread for connecting ACTi IO class, unless one has yet to take the list
                if (m_Thread == null || !m_Thread.IsAlive)
                {
                    m_Unconnected = 1;
                    m_Thread = new Thread(WorkThread);
                    // The ActiveX controls are COM objects, which need a single-threaded apartment
                    // on the thread that calls them.
                    m_Thread.SetApartmentState(ApartmentState.STA);
                    m_Thread.Name = ToString() + " - IO ConnectThread";
                    m_Thread.Start();
                }
            }
        }

        /// <summary>
        /// Takes controls from the head of the queue and connects each. If NetworkStatus stays at
        /// or below 0 after Connect, that control is skipped and never requeued. Exceptions are
        /// swallowed so the remaining controls are still tried. Example with three queued:
        /// m_Unconnected reads 3, 2 and 1 on successive passes; the fourth pass finds the list
        /// empty, sets 0, clears m_Thread and exits.
        /// </summary>
        private void WorkThread()
        {
            AxnvUnifiedControl ctrl = null;
            while (m_Unconnected > 0)
            {
                lock (m_InputCtrlList)
                {
                    if (m_InputCtrlList.Count > 0)
                    {
                        ctrl = m_InputCtrlList[0];
                        m_Unconnected = m_InputCtrlList.Count;
                        m_InputCtrlList.RemoveAt(0);
                    }
                    else
                    {
                        m_Unconnected = 0;
                        m_Thread = null;
                        break;
                    }
                }
                try
                {
                    // First make connection
                    if (ctrl != null)
                    {
                        // Connect runs on this worker, so the constructor returns without waiting
                        // for it.
                        ctrl.Connect(0);
                        if (ctrl.NetworkStatus <= 0)
                            continue;
                        // Enable controls
                        ctrl.Play();
                        ctrl.SyncMDInfoFromDevice();
                        ctrl.EnableMotionDetection();
                        ctrl.EnableDigitalInput();
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Removing the control from the queue first keeps the worker from connecting a control
        /// that is being disposed. The output control is disconnected only if it reports a
        /// connection. Any exception silently skips the remaining steps.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Leave the shared thread to the other instances; this one's control is not to be connected
                lock (m_InputCtrlList)
                {
                    m_InputCtrlList.Remove(m_ACTiInputEvent);
                }
                m_OutputTimer.Dispose();
                m_ACTiInputEvent.DisableDigitalInput();
                m_ACTiInputEvent.DisableMotionDetection();
                m_ACTiInputEvent.Disconnect();
                m_ACTiInputEvent.Dispose();
                if (m_ACTiOutputEvent.NetworkStatus > 0)
                    m_ACTiOutputEvent.Disconnect();
                m_ACTiOutputEvent.Dispose();
                m_Thread = null;
            }
            catch
            { }
        }

        /// <summary>
        /// Runs 30 seconds after the last completed write and drops the output connection, so the
        /// next SetOutput reconnects. If SetOutput holds the flag, this run does nothing and the
        /// timer is not rearmed by it.
        /// </summary>
        private void OutputTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Leave the output to SetOutput while it holds the semaphore
            if (Interlocked.CompareExchange(ref m_OutputSemaphore, 1, 0) != 0)
                return;
            try
            {
                if (m_ACTiOutputEvent.NetworkStatus > 0)
                    m_ACTiOutputEvent.Disconnect();
            }
            catch
            { }
            finally
            {
                m_OutputSemaphore = 0;
            }
        }

        /// <summary>
        /// Polls for the flag every 100 ms, stops any pending disconnect, connects if needed,
        /// writes, and then rearms the timer. The finally releases the flag on every exit,
        /// including the early returns.
        /// </summary>
        public void SetOutput(Int16 Pin, Int16 PinState)
        {
            try
            {
                // Wait for semaphore
                while (Interlocked.CompareExchange(ref m_OutputSemaphore, 1, 0) != 0)
                    Thread.Sleep(100);
                m_OutputTimer.Stop();
                if (m_ACTiOutputEvent.NetworkStatus <= 0)
                {
                    m_ACTiOutputEvent.MediaType = 1;
                    m_ACTiOutputEvent.ID = 1;
                    m_ACTiOutputEvent.MediaSource = m_IPAddr;
                    m_ACTiOutputEvent.MediaUsername = m_Name;
                    m_ACTiOutputEvent.MediaPassword = m_Password;
                    m_ACTiOutputEvent.MulticastIP = "";
                    m_ACTiOutputEvent.HttpPort = 80;
                    m_ACTiOutputEvent.RegisterPort = 6000;
                    m_ACTiOutputEvent.ControlPort = 6001;
                    m_ACTiOutputEvent.StreamingPort = 6002;
                    m_ACTiOutputEvent.MulticastPort = 5000;
                    m_ACTiOutputEvent.Connect(0);
                }
                // These returns come before the timer restarts, so the timer stays stopped. An
                // output connection that is already open then stays open until a later successful
                // write rearms the timer.
                if (m_ACTiOutputEvent.NetworkStatus <= 0)
                    return;
		        if(Pin > 1)
                    return;
                // Maps (Pin, PinState) to a case. Pin 0 with a nonzero state gives 1, which writes
                // (1,0,0,0). Pin 1 with a nonzero state gives 2, which writes (0,1,0,0). Any
                // PinState of 0 gives 0, which writes (0,0,0,1). Pin -1 with a nonzero state also
                // gives 0, and any lower Pin matches no case.
                Pin += 1;
                if(PinState == 0)
                    Pin = 0;
		        switch(Pin)
		        {
		        case 0:
			        m_ACTiOutputEvent.DigitalOutput(0,0,0,1);
			        break;
		        case 1:
			        m_ACTiOutputEvent.DigitalOutput(1,0,0,0);
			        break;
		        case 2:
			        m_ACTiOutputEvent.DigitalOutput(0,1,0,0);
			        break;
		        }
                m_OutputTimer.Start();
            }
            catch
            { }
            finally
            {
                m_OutputSemaphore = 0;
            }
        }

        /// <summary>
        /// Passes the sender's MediaSource, its ID (set to 1 in the constructor) and the input
        /// number from the event. Nothing is raised when no handler is attached or the sender is
        /// not an AxnvUnifiedControl.
        /// </summary>
        private void OnDIEvent(object sender, _DnvUnifiedControlEvents_OnDIEventEvent e)
        {
            if (m_EventDI != null)
            {
                if (!(sender is AxnvUnifiedControl))
                    return;
                AxnvUnifiedControl eventReceiver = (AxnvUnifiedControl)sender;
                m_EventDI(eventReceiver.MediaSource, eventReceiver.ID, e.nDI);
            }
        }

        private void OnDIEventEnd(object sender, _DnvUnifiedControlEvents_OnDIEventEndEvent e)
        {
            if (m_EventDIEnd != null)
            {
                if (!(sender is AxnvUnifiedControl))
                    return;
                AxnvUnifiedControl eventReceiver = (AxnvUnifiedControl)sender;
                // The end event always passes 0 as the input number.
                m_EventDIEnd(eventReceiver.MediaSource, eventReceiver.ID, 0);
            }
        }

        private void OnMDEventStart(object sender, _DnvUnifiedControlEvents_OnMDEventStartEvent e)
        {
            if (m_EventMDStart != null)
            {
                if (!(sender is AxnvUnifiedControl))
                    return;
                AxnvUnifiedControl eventReceiver = (AxnvUnifiedControl)sender;
                // Shifts the event value right one bit before passing it; for example, nMD 6
                // becomes 3.
                m_EventMDStart(eventReceiver.MediaSource, eventReceiver.ID, (e.nMD >> 1));
            }
        }

        private void OnMDEventEnd(object sender, _DnvUnifiedControlEvents_OnMDEventEndEvent e)
        {
            if (m_EventMDEnd != null)
            {
                if (!(sender is AxnvUnifiedControl))
                    return;
                AxnvUnifiedControl eventReceiver = (AxnvUnifiedControl)sender;
                // As with the DI end event, this always passes 0 as the status.
                m_EventMDEnd(eventReceiver.MediaSource, eventReceiver.ID, 0);
            }
        }
    }
}
