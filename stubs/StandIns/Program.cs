// Stand-in for the OME REST service and the vendor's case server, for runs of the PHome service
// on a machine that has neither: dotnet run --project stubs/StandIns -- <port> <dataFile.json>
using System;
using System.Threading;

namespace PhomeStandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: StandIns <port> <dataFile.json>");
                return 2;
            }
            using (StandInServer server = new StandInServer(int.Parse(args[0]), args[1]))
            {
                server.Start();
                Console.WriteLine("OME stand-in at http://127.0.0.1:{0}/ome, case server stand-in at http://127.0.0.1:{0}/case, data {1}", args[0], args[1]);
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
