using System;
using System.Runtime.InteropServices;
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

        [Fact]
        public void GetRILCallInfo_SplitsIntoWhole1072ByteRecords()
        {
            IntPtr buffer = Marshal.AllocHGlobal(2200);
            Marshal.WriteInt32(buffer, 8, 7);
            Marshal.WriteInt32(buffer, 1072 + 8, 9);
            RIL.RILCALLINFO[] calls = new RIL().GetRILCallInfo(buffer, 2200);
            Marshal.FreeHGlobal(buffer);
            Assert.Equal(new uint[] { 7, 9 }, Array.ConvertAll(calls, call => call.dwID));
        }
    }
}
