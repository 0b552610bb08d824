/*
 * Tracks connected clients by connection id and gives each one its own PosResult object when it
 * registers. AddSession and RemoveSession return a bool that says whether the set changed, and
 * GetSession returns the stored PosResult, or null for an unknown id. The single instance comes
 * from GetInstance, and every method works on the static dictionary inside the one shared lock.
 */
using SSP1126.PcPos.Infrastructure;
using System;
using System.Collections.Generic;

namespace SSP1126SignalRWindowsService
{
    public sealed class SSPSessionHandler
    {
        static object _lock = new object();
        private static Dictionary<string, PosResult> ConnectedIds;
        static volatile SSPSessionHandler Instance;
        SSPSessionHandler()
        {
            ConnectedIds = new Dictionary<string, PosResult>();

        }
        public static SSPSessionHandler GetInstance()
        {
            if (Instance == null)
                lock (_lock)
                    if (Instance == null)
                        Instance = new SSPSessionHandler();
            return Instance;
        }
        public bool AddSession(string ConnectionId)
        {
            lock (_lock)
            {
                bool Status = false;
                // A duplicate id returns false and keeps the existing PosResult rather than
                // replacing it.
                if (!ConnectedIds.ContainsKey(ConnectionId))
                {
                    PosResult posResult = new PosResult();
                    ConnectedIds.Add(ConnectionId,posResult);
                    Status = true;
                }
                return Status;
            }
        }
        public bool RemoveSession(string ConnectionId)
        {
            lock (_lock)
            {
                bool Status = false;
                if (ConnectedIds.ContainsKey(ConnectionId))
                {
                    ConnectedIds.Remove(ConnectionId);
                    Status = true;
                }
                return Status;
            }
        }
        public PosResult GetSession(string ConnectionId)
        {
            lock (_lock)
            {
                // Returns the stored object itself, so every caller asking for the same id gets
                // the same PosResult.
                if (ConnectedIds.ContainsKey(ConnectionId))
                    return ConnectedIds[ConnectionId];
                else
                    return null;
            }
        }
        public void GetState()
        {
            lock (_lock)
            {
                Console.WriteLine("Sessions");
                foreach (var Id in ConnectedIds.Keys)
                {
                    Console.WriteLine(Id);
                }
                Console.WriteLine("------------------------------");
            }
        }

    }
}
