using CMS_CORE_Library;
using CMS_CORE_Library.Models;
using Newtonsoft.Json;
using Step.Config;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Step.Core.ThreadsFunctions
{
    public static class ThreadsSupportFunctions
    {
        /// <summary>
        /// The cycles and the longest cycle in ms of each worker, by its method name.
        /// </summary>
        public static readonly ConcurrentDictionary<string, (long Cycles, long Longest)> Stats = new ConcurrentDictionary<string, (long Cycles, long Longest)>();

        /// <summary>
        /// The rest of the period after the time spent, never below zero.
        /// </summary>
        public static int CalcSleepTime(int period, int elapsed)
        {
            return Math.Max(0, period - elapsed);
        }

        public static void UpdateStat(string worker, long elapsedMilliseconds)
        {
            Stats.AddOrUpdate(worker, (1, elapsedMilliseconds), (name, stat) => (stat.Cycles + 1, Math.Max(stat.Longest, elapsedMilliseconds)));
        }

        public static void ManageLibraryError(CmsError error)
        {
            Console.Error.WriteLine($"NC library error {error.errorCode}: {error.message}");
        }

        /// <summary>
        /// Opens the NC channel again, and reports while it cannot.
        /// </summary>
        public static void RestoreConnection()
        {
            var error = new NumericalControl(ServerConfig.NcConfig.Address).NC_Connect();
            if (error.IsError()) ManageLibraryError(error);
        }

        /// <summary>
        /// The PLC alarm texts of a language by alarm number, from its PlcAlarms.json; null when the
        /// language has none.
        /// </summary>
        public static Dictionary<string, string> GetPlcAlarmsTranslations(string isoId)
        {
            var path = Path.Combine(ServerStartupConfig.LanguagesFolderPath, isoId, "PlcAlarms.json");
            return File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) : null;
        }
    }
}
