using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Zaltevo.EasyView.Driver.Tests
{
	/// <summary>
	///		What the host does around a driver in the tests: a shown form, the driver events it hears,
	///		the calls that reached the stand-in controls (their lines on standard output), and a message pump.
	/// </summary>
	public class Host : IDisposable
	{
		/// <summary>
		/// Captured before SetOut so that Dispose can put the real console back.
		/// </summary>
		private readonly TextWriter m_Console = Console.Out;
		private readonly StringWriter m_Device = new StringWriter();
		private readonly TextWriter m_Writer;
		public readonly Form m_Form = new Form { Width = 640, Height = 480 };
		public readonly List<TIOEvent> m_Events = new List<TIOEvent>();
		/// <summary>
		/// Static because Pump is static and reads it.
		/// </summary>
		private static Exception m_Unhandled;

		public Host()
		{
			// The synchronized wrapper locks on itself, so the lock on m_Writer in Take keeps
			// writes from other threads out while the text is read and cleared.
			m_Writer = TextWriter.Synchronized(m_Device);
			// Console.Out is process-wide, so two hosts must never be alive at once.
			Console.SetOut(m_Writer);
			Application.ThreadException += Unhandled;
			m_Form.Show();
			// Lets the form finish showing before a driver adds controls to it.
			Application.DoEvents();
		}

		public void Hear(TIOEvent IOEvent)
		{
			lock (m_Events)
			{
				m_Events.Add(IOEvent);
			}
		}

		public List<T> Events<T>() where T : TIOEvent
		{
			lock (m_Events)
			{
				return m_Events.OfType<T>().ToList();
			}
		}

		/// <summary>The calls that reached the stand-in controls of a MediaSource, since the last Take</summary>
		public List<string> Take(string MediaSource)
		{
			string prefix = "nvUnifiedControl " + MediaSource + " #";
			string[] lines;
			lock (m_Writer)
			{
				lines = m_Device.ToString().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
				// This clears the lines of every source, not only MediaSource, so calls to other
				// sources made before this Take are lost.
				m_Device.GetStringBuilder().Clear();
			}
			return lines.Where(line => line.StartsWith(prefix)).Select(line => line.Substring(prefix.Length)).ToList();
		}

		/// <summary>Runs the message loop until Until holds or the time is up; what a driver let go unhandled is thrown</summary>
		public static bool Pump(Func<bool> Until, int Milliseconds = 5000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			bool done;
			// Until is checked before the first pump, so a condition that already holds returns
			// true at once; the result is the last value Until gave.
			while (!(done = Until()) && watch.ElapsedMilliseconds < Milliseconds)
			{
				Application.DoEvents();
				// Takes the exception and clears it in one step, so each one is thrown only once.
				Exception unhandled = Interlocked.Exchange(ref m_Unhandled, null);
				if (unhandled != null)
					throw new Exception("unhandled in the message loop", unhandled);
				Thread.Sleep(10);
			}
			return done;
		}

		private static void Unhandled(object sender, ThreadExceptionEventArgs e)
		{
			m_Unhandled = e.Exception;
		}

		public virtual void Dispose()
		{
			m_Form.Dispose();
			Application.ThreadException -= Unhandled;
			Console.SetOut(m_Console);
		}
	}
}
