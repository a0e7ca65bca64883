// Stand-in for the EasyView host SDK's configuration and control types (Zaltevo.EasyView.Config and
// Zaltevo.EasyView.Controls): only what the ACTi drivers use.
using System;

namespace Zaltevo.EasyView.Config
{
	public class CDeviceInfo
	{
		public string IPAddress = "";
		public uint DeviceId;
		public bool IsIPConverter;
	}
}

namespace Zaltevo.EasyView.Controls
{
	public class TimeBlock
	{
		public DateTime m_Start;
		public DateTime m_Duration;

		public TimeBlock(DateTime Start, DateTime Duration)
		{
			m_Start = Start;
			m_Duration = Duration;
		}
	}
}
