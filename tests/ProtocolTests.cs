using System.Collections.Generic;
using Xunit;
using Zaltevo.EasyView.Driver.CameraProcols;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zaltevo.EasyView.Driver.Tests
{
	public class ProtocolPelcoDTests
	{
		[Fact]
		public void PanTiltFramesAreHeard()
		{
			ProtocolPelcoD protocol = new ProtocolPelcoD(1);
			List<string> frames = new List<string>();
			protocol.eventCommandUpdate += frames.Add;
			protocol.PanTilt(40, 0);
			protocol.PanTilt(0, 0);
			Assert.Equal(new[] { "FF0100020A000D", "FF010000000001" }, frames);
		}
	}
}
