using Xunit;

namespace WMCSharp.Tests
{
    public class RILTests
    {
        [Fact]
        public void WithoutHandle_DeinitializeAndManageCallsReturnMinusOne()
        {
            RIL closed = new RIL();
            Assert.Equal(-1, closed.Deinitialize());
            Assert.Equal(-1, closed.ManageCalls(RIL.RIL_CALLCMD_RELEASEALLCALLS, 0));
        }
    }
}
