/*
 * Builds the log file path beside the assembly that contains Common.
 */
using System.IO;

namespace SSP1126SignalRWindowsService
{
    public static class Common
    {
        public static string LogPath = Path.Combine(Path.GetDirectoryName(typeof(Common).Assembly.Location), "SSP1126SignalRWindowsService.log");
    }
}
