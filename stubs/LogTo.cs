// Stand-in for the Anotar.Serilog package, which no reachable registry serves. It keeps the two
// LogTo calls that App makes and writes them through Serilog's static Log.
using Serilog;

namespace Anotar.Serilog
{
    public static class LogTo
    {
        public static void Debug(string message) => Log.Debug(message);

        public static void Error(string message) => Log.Error(message);
    }
}
