/*
 * Keeps one Redis connection for every write and reopens it under a lock whenever
 * ServerStartupConfig.RedisConnection no longer matches the string it was opened with. Each public
 * method builds a key and hands a single database action to Write. Write also catches exceptions
 * thrown by that action, not only failures to connect. Production fields go to the hash
 * Production:{process}, and notifications go to the list Production:{process}:Notifications. Each
 * alarm language replaces its own AlarmsConfig hash.
 */
using StackExchange.Redis;
using Step.Config;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Step.Database.Controllers
{
    /// <summary>
    /// Writes the production data and the alarm translations to Redis at
    /// ServerStartupConfig.RedisConnection. A write that cannot reach Redis returns false and never
    /// throws into a worker.
    /// </summary>
    public static class RedisController
    {
        private static readonly object connectionLock = new object();
        private static ConnectionMultiplexer connection;
        /// <summary>
        /// The connection string the current connection was opened with; comparing it on each write
        /// lets a changed setting take effect on the next write.
        /// </summary>
        private static string connectedTo;

        public static bool WriteProductionName(int process, string name)
        {
            return Write(database => database.HashSet($"Production:{process}", "Name", name));
        }

        public static bool WriteProductionRepsTarget(int process, string repsTarget)
        {
            return Write(database => database.HashSet($"Production:{process}", "RepsTarget", repsTarget));
        }

        public static bool WriteProductionRepsDone(int process, string repsDone)
        {
            return Write(database => database.HashSet($"Production:{process}", "RepsDone", repsDone));
        }

        public static bool WriteProductionNotification(int process, string message)
        {
            // ListRightPush appends, so notifications keep their arrival order and build up;
            // nothing here trims the list.
            return Write(database => database.ListRightPush($"Production:{process}:Notifications", message));
        }

        public static bool WriteAlarmsConfigEn(Dictionary<string, string> alarms)
        {
            return WriteAlarmsConfig("AlarmsConfig:En", alarms);
        }

        public static bool WriteAlarmsConfigIt(Dictionary<string, string> alarms)
        {
            return WriteAlarmsConfig("AlarmsConfig:It", alarms);
        }

        public static bool WriteAlarmsConfigCurr(Dictionary<string, string> alarms)
        {
            return WriteAlarmsConfig("AlarmsConfig:Curr", alarms);
        }

        // The hash is replaced by the dictionary.
        private static bool WriteAlarmsConfig(string key, Dictionary<string, string> alarms)
        {
            // A null dictionary gives false without touching Redis. Deleting the key first drops
            // alarm numbers missing from the new dictionary, which HashSet alone would leave in
            // place.
            return alarms != null && Write(database =>
            {
                database.KeyDelete(key);
                database.HashSet(key, alarms.Select(alarm => new HashEntry(alarm.Key, alarm.Value)).ToArray());
            });
        }

        private static bool Write(Action<IDatabase> write)
        {
            try
            {
                IDatabase database;
                lock (connectionLock)
                {
                    if (connection == null || connectedTo != ServerStartupConfig.RedisConnection)
                    {
                        // Clearing the field before Connect means a failed Connect leaves no
                        // disposed connection behind, which a later write would otherwise reuse if
                        // the setting went back to the old string.
                        connection?.Dispose();
                        connection = null;
                        connection = ConnectionMultiplexer.Connect(ServerStartupConfig.RedisConnection);
                        connectedTo = ServerStartupConfig.RedisConnection;
                    }
                    // Only GetDatabase is taken inside the lock; the write itself runs outside it,
                    // so several workers write at the same time through the shared multiplexer.
                    database = connection.GetDatabase();
                }
                write(database);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
