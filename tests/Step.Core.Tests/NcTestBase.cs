/*
 * Base for the worker tests. Each instance builds its own NC and points ServerConfig at it, with a
 * fixed vendor and SCADA schemas. Its helpers start workers, collect messages from the bus, read
 * NC variables and cycle counts, and poll a condition for up to 10 s. Dispose ends every started
 * thread before it removes the folder the NC file lives in.
 */
using CMS_CORE_Library;
using Newtonsoft.Json;
using Step.Config;
using Step.Core.ThreadsFunctions;
using Step.Model.DTOModels.Scada;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TeamDev.SDK.MVVM;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Step.Core.Tests
{
    /// <summary>
    /// Each test gets its own copy of stubs/nc-memory.json as the NC, and runs the workers on their
    /// own threads, as the program does; they are aborted when the test ends.
    /// </summary>
    public abstract class NcTestBase : IDisposable
    {
        /// <summary>
        /// A random name under the temp path, so each test instance has its own NC file and MTC
        /// folder.
        /// </summary>
        protected readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        protected readonly string memoryPath;
        protected readonly NumericalControl nc;
        private readonly List<Thread> threads = new List<Thread>();

        protected NcTestBase()
        {
            Directory.CreateDirectory(folder);
            memoryPath = Path.Combine(folder, "nc-memory.json");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nc-memory.json"), memoryPath);
            nc = new NumericalControl(memoryPath);
            // NcVendor is FANUC by default; tests that need the Siemens branches change it after
            // this constructor has run.
            ServerConfig.NcConfig = new NcConfigModel { NcVendor = "FANUC", Address = memoryPath };
            // Production with PartsDone, then Spindle with SpindleLoad: the two schemas, in the
            // order the SCADA test expects their values.
            ServerConfig.ProductionScadaSchema = new List<ScadaSchemaModel> { new ScadaSchemaModel { Name = "Production", Variables = new List<string> { "PartsDone" } } };
            ServerConfig.SubscribedScada = new List<ScadaSchemaModel> { new ScadaSchemaModel { Name = "Spindle", Variables = new List<string> { "SpindleLoad" } } };
        }

        protected static ThreadStart Worker(string name)
        {
            // Looks the worker up by name among NcFunctions' public methods, so InlineData can
            // name it; a misspelt name gives null, and CreateDelegate then throws.
            return (ThreadStart)Delegate.CreateDelegate(typeof(ThreadStart), typeof(NcFunctions).GetMethod(name));
        }

        protected Thread Start(ThreadStart worker)
        {
            var thread = new Thread(worker);
            // Kept so that Dispose can end this thread when the test is over.
            threads.Add(thread);
            thread.Start();
            return thread;
        }

        protected static BlockingCollection<object> Messages(string topic)
        {
            var messages = new BlockingCollection<object>();
            // The bus is one static instance and subscriptions are never removed, so collections
            // made by earlier tests keep receiving; each test reads only its own.
            MessageServices.Current.Subscribe(topic, messages.Add);
            return messages;
        }

        protected static string NextJson(BlockingCollection<object> messages)
        {
            // Waits up to 5 s for one message and fails the test if none arrives.
            Assert.True(messages.TryTake(out var message, 5000), "nothing was published");
            return JsonConvert.SerializeObject(message);
        }

        protected T Read<T>(string name)
        {
            // The read's error is ignored, so a missing or unreadable variable gives default(T).
            nc.Read(name, out T value);
            return value;
        }

        protected static long Cycles(string worker)
        {
            return ThreadsSupportFunctions.Stats.TryGetValue(worker, out var stat) ? stat.Cycles : 0;
        }

        protected static void WaitFor(Func<bool> condition)
        {
            // SpinUntil polls until the condition holds or 10 s pass; the assert turns a timeout
            // into a test failure.
            Assert.True(SpinWait.SpinUntil(condition, 10000));
        }

        public void Dispose()
        {
            // Abort comes before Join because the workers loop; joining first would hang.
            threads.ForEach(thread => thread.Abort());
            threads.ForEach(thread => thread.Join());
            // Runs last, once every worker thread has ended and none is still using the NC file.
            Directory.Delete(folder, true);
        }
    }
}
