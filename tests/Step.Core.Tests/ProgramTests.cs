/*
 * Checks that Program.Main, given the path of a settings file, prints the power-on data it reads
 * and returns once console input ends. The test writes the settings as JSON, swaps the console
 * streams, runs Main through Start, waits for the expected line and then releases the blocked
 * input.
 */
using Newtonsoft.Json;
using System.IO;
using System.Threading;
using Xunit;

namespace Step.Core.Tests
{
    public class ProgramTests : NcTestBase
    {
        private class InputThatEnds : TextReader
        {
            public readonly ManualResetEventSlim End = new ManualResetEventSlim();

            public override string ReadLine()
            {
                // ReadLine blocks until End is set, then returns null, which is how a TextReader
                // reports end of input.
                End.Wait();
                return null;
            }
        }

        [Fact]
        public void MainPrintsTheTopicsAndStopsWhenItsInputEnds()
        {
            var settings = Path.Combine(folder, "ServerConfig.json");
            File.WriteAllText(settings, JsonConvert.SerializeObject(new
            {
                ServerConfig = new { NcConfig = new { NcVendor = "FANUC", Address = memoryPath } },
                ServerStartupConfig = new { MTCFolderPath = folder, MTCApplicationName = "MtcTestApp", LanguagesFolderPath = folder, CmsConnectEndpoint = "" }
            }));
            var input = new InputThatEnds();
            var output = new StringWriter();
            System.Console.SetIn(input);
            System.Console.SetOut(output);
            var main = Start(() => Program.Main(new[] { settings }));
            // The input is released only after this line appears, so Main keeps running until its
            // output can be checked.
            WaitFor(() => output.ToString().Contains("SEND_POWER_ON_DATA: {\"PowerOnTime\":5400,\"WorkTime\":3100}"));
            input.End.Set();
            // Main must return within ten seconds of its input ending.
            Assert.True(main.Join(10000));
            Assert.Contains("ReadPowerOnData: ", output.ToString());
        }
    }
}
