using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Step.Config;
using Step.Core.ThreadsFunctions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TeamDev.SDK.MVVM;

namespace Step.Core
{
    public static class Program
    {
        private static readonly string[] Topics =
        {
            "SEND_ALARMS", "SEND_POWER_ON_DATA", "SEND_PROCESSES_STATUS", "SEND_NC_SOFTKEYS_DATA", "SEND_M155_DATA",
            "SEND_M156_DATA", "SEND_FUNCTION_DATA", "SEND_EXPIRED_MAINTENANCES_DATA", "SEND_USER_SOFTKEYS_DATA",
            "SEND_HEADS_DATA", "SEND_AXIS_NAMES_DATA", "SEND_AXES", "SEND_MAGAZINES_STATUS", "SEND_ACTIVE_PROGRAM_DATA",
            "UPDATE_TOOLS_DATA", "UPDATE_NC_MAGAZINE_STATUS", "ASSISTED_TOOLING_DATA", "SEND_QUEUE_DATA", "SEND_SCADA_DATA"
        };

        /// <summary>
        /// Loads the settings (ServerConfig.json beside the exe, or the file given as the first
        /// argument), starts every worker on its own thread and prints each topic whenever its data
        /// changes. Enter, or the end of the input, stops the workers and prints their statistics.
        /// </summary>
        public static void Main(string[] args)
        {
            var settings = JObject.Parse(File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerConfig.json")));
            Load(typeof(ServerConfig), settings["ServerConfig"]);
            Load(typeof(ServerStartupConfig), settings["ServerStartupConfig"]);
            CmsConnectFunctions.SetupCmsConnectConnection();

            var printed = new Dictionary<string, string>();
            foreach (var topic in Topics)
            {
                MessageServices.Current.Subscribe(topic, data =>
                {
                    var json = JsonConvert.SerializeObject(data);
                    lock (printed)
                    {
                        if (printed.TryGetValue(topic, out var last) && last == json) return;
                        printed[topic] = json;
                        Console.WriteLine($"{topic}: {json}");
                    }
                });
            }

            var workers = typeof(NcFunctions).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Select(method => (ThreadStart)Delegate.CreateDelegate(typeof(ThreadStart), method))
                .ToList();
            workers.Add(CmsConnectFunctions.ReadM154Data);
            if (ServerStartupConfig.CmsConnectReady) workers.Add(CmsConnectFunctions.SetupCmsConnect);
            // The console is set up before the workers start: under Mono, its first use from
            // several threads at once can leave Console.Out throwing on every line.
            var input = Console.In;
            var threads = workers.Select(worker => new Thread(worker) { IsBackground = true }).ToList();
            threads.ForEach(thread => thread.Start());

            input.ReadLine();
            threads.ForEach(thread => thread.Abort());
            threads.ForEach(thread => thread.Join());
            foreach (var stat in ThreadsSupportFunctions.Stats)
                Console.WriteLine($"{stat.Key}: {stat.Value.Cycles} cycles, longest {stat.Value.Longest} ms");
        }

        // Sets each static property of a settings class from the key of the same name.
        private static void Load(Type settingsClass, JToken section)
        {
            foreach (var property in settingsClass.GetProperties())
            {
                if (section?[property.Name] != null)
                    property.SetValue(null, section[property.Name].ToObject(property.PropertyType));
            }
        }
    }
}
