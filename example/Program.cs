using System;
using System.Threading;

namespace WMCSharp
{
    /// <summary>
    /// Opens RIL, dials each number given on the command line, lists the calls, hangs up and
    /// closes, printing each result and notification as it arrives.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            RIL ril = new RIL();
            // One result for each dial, the call list and the hang-up.
            CountdownEvent pending = new CountdownEvent(args.Length + 2);

            ril.eventRILResult += delegate(Object sender, uint dwCode, int hrCmdID, IntPtr lpData, uint cbData, uint dwParam)
            {
                Console.WriteLine("result: id " + hrCmdID + ", code " + dwCode);
                pending.Signal();
            };
            ril.eventRILNotify += delegate(Object sender, uint dwCode, IntPtr lpData, uint cbData, uint dwParam)
            {
                Console.WriteLine("notification: 0x" + dwCode.ToString("X8"));
            };

            Console.WriteLine("Initialize: " + ril.Initialize(RIL.RIL_NCLASS_ALL));

            foreach (String number in args)
            {
                Console.WriteLine("Dial " + number + ": id " + ril.Dial(number, RIL.RIL_CALLTYPE_VOICE, RIL.RIL_DIALOPT_NONE));
            }

            Console.WriteLine("GetCallList: id " + ril.GetCallList(delegate(uint dwCode, RIL.RILCALLINFO[] calls, uint dwParam)
            {
                foreach (RIL.RILCALLINFO call in calls)
                {
                    Console.WriteLine("call: id " + call.dwID);
                }
            }));

            Console.WriteLine("Hangup: id " + ril.Hangup());

            pending.Wait(5000);
            Console.WriteLine("Deinitialize: " + ril.Deinitialize());
        }
    }
}
