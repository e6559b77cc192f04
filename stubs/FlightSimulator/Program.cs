// Stand-in for a flight simulator's installer: lays out the stand-in FSX installation in the
// folder given on the command line.
using System;

namespace Jaltavia.EditVoicepack.Stubs.FlightSimulator
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: mono FlightSimulatorStandIn.exe <installation folder>");
                return 2;
            }

            StandInInstallation.LayOut(args[0]);
            Console.WriteLine("FSX stand-in installed in " + args[0] + "; SetupPath set under HKLM\\" + StandInInstallation.SetupKeyPath);
            return 0;
        }
    }
}
