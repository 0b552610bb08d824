/*
 * Starts one shared timer, created on the first GetInstance call, that calls the given handler
 * every 500 milliseconds.
 */
using System.Timers;

namespace SSP1126SignalRWindowsService
{
    public sealed class SSPTimerHandler
    {
        static object _lock = new object();
        static Timer _Timer;
        static volatile SSPTimerHandler Instance;
        static ElapsedEventHandler _elapsedEventHandler;
        SSPTimerHandler(ElapsedEventHandler elapsedEventHandler)
        {
            _Timer = new Timer(500);
            _Timer.Elapsed += elapsedEventHandler;
            _Timer.Start();
        }
        /// <summary>
        /// Only the handler passed on the first call is attached; later calls ignore their handler
        /// and return the existing instance.
        /// </summary>
        public static SSPTimerHandler GetInstance(ElapsedEventHandler elapsedEventHandler)
        {
            if (Instance == null)
                lock (_lock)
                    if (Instance == null)
                        Instance = new SSPTimerHandler(elapsedEventHandler);
            return Instance;
        }

    }
}
