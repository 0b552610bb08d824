/*
 * Keeps one process-wide registry that pairs each key with a PcPosFactory and with the port name
 * that factory holds, so two keys never claim the same port. Callers get the single instance from
 * GetInstance, register with AddFactory, look up with GetFactory or ExistFactory, check a port
 * with IsPortLocked, and release with RemoveFactory, which also disposes the factory. Both
 * dictionaries use the same keys, and every method works on them inside the one static lock that
 * GetInstance also uses.
 */
using SSP1126.PcPos.BaseClasses;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SSP1126SignalRWindowsService
{
    public sealed class SSPFactoryHandler
    {
        static object _lock = new object();
        private static Dictionary<string, PcPosFactory> Factories;
        static volatile SSPFactoryHandler Instance;
        static volatile Dictionary<string, string> LockedPorts;
        /// <summary>
        /// Creates both static dictionaries; it runs only once, from GetInstance.
        /// </summary>
        SSPFactoryHandler()
        {
            Factories = new Dictionary<string, PcPosFactory>();
            LockedPorts = new Dictionary<string, string>();

        }
        public static SSPFactoryHandler GetInstance()
        {
            // Double-checked locking: the outer check skips the lock once the instance exists, and
            // the inner one stops two threads that both saw null from building two instances.
            if (Instance == null)
                lock (_lock)
                    if (Instance == null)
                        Instance = new SSPFactoryHandler();
            return Instance;
        }
        public bool AddFactory(string key, string port, ref PcPosFactory factory)
        {
            lock (_lock)
            {
                bool Status = false;
                // An empty port is rejected, so no factory is stored without a matching port entry, and
                // so is a port another key holds; a duplicate key returns false and the passed factory
                // is not stored.
                if (!Factories.ContainsKey(key) && port != string.Empty && !LockedPorts.ContainsValue(port))
                {
                    Factories.Add(key, factory);
                    LockedPorts.Add(key, port);
                    Status = true;
                }
                return Status;
            }
        }
        public bool RemoveFactory(string Key)
        {
            lock (_lock)
            {
                bool Status = false;
                if (Factories.ContainsKey(Key))
                {
                    // The factory is disposed before its entry is dropped, so callers still
                    // holding it from GetFactory now hold a disposed object.
                    Factories[Key].Dispose();
                    Status |= Factories.Remove(Key);
                }
                // The port entry is removed separately, and Status is OR-ed, so the call returns
                // true if either dictionary held the key and false for an unknown key.
                if (LockedPorts.ContainsKey(Key))
                {
                    Status |= LockedPorts.Remove(Key);
                }
                return Status;
            }
        }
        public PcPosFactory GetFactory(string Key)
        {
            lock (_lock)
            {
                if (Factories.ContainsKey(Key))
                    return Factories[Key];
                else
                    return null;
            }
        }
        public bool ExistFactory(string Key)
        {
            lock (_lock)
            {
                if (Factories.ContainsKey(Key))
                    return true;
                else
                    return false;
            }
        }
        public bool IsPortLocked(string PortsName)
        {
            lock (_lock)
            {
                // Checks values, not keys, so a port counts as locked whichever key holds it,
                // matching the ContainsValue check in AddFactory.
                if (LockedPorts.Count(x => x.Value == PortsName) > 0)
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// Prints the factory keys and then the held port names to the console under the lock.
        /// </summary>
        public void GetState()
        {
            lock (_lock)
            {
                try
                {
                    Console.WriteLine($"Factories {Factories.Count}");
                    foreach (var Id in Factories.Keys)
                    {
                        Console.WriteLine(Id);
                    }
                    Console.WriteLine("------------------------------");

                    Console.WriteLine($"Ports {LockedPorts.Count}");
                    foreach (var port in LockedPorts.Values)
                    {
                        Console.WriteLine(port);
                    }
                    Console.WriteLine("------------------------------");

                }
                catch (Exception)
                {

                }
            }
        }
    }
}
