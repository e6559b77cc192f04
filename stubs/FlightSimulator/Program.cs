// Stand-in for a flight simulator installation. The installation layout follows in its own issue.
namespace Jaltavia.EditVoicepack.Stubs.FlightSimulator
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            return 0;
        }
    }
}
