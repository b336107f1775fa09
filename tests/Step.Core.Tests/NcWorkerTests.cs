/*
 * Runs each NC worker against the copied memory file. It checks what the worker publishes, what it
 * writes back to the NC, and how it behaves on errors, vendor branches and a lost controller.
 * Tests subscribe before they start a worker, because the bus hands a message only to its current
 * subscribers. They then wait for a message, an NC value or a cycle count.
 */
using Newtonsoft.Json.Linq;
using Step.Config;
using Step.Core.ThreadsFunctions;
using Step.Model.DTOModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Step.Core.Tests
{
    public class NcWorkerTests : NcTestBase
    {
        /// <summary>
        /// Assert.Contains matches a substring, so an expected value can be one element of a
        /// published list or the start of an object. Some workers appear in several rows because
        /// they publish more than one topic. ReadProcessesPPStatus sends status and soft keys,
        /// ReadMComandsData sends M155 and M156, and ReadNcMagazineActive sends magazine status and
        /// assisted tooling.
        /// </summary>
        [Theory]
        [InlineData("ReadAlarms", "SEND_ALARMS", "{\"Process\":2,\"Code\":1002,\"Text\":\"Door open\"}")]
        [InlineData("ReadPowerOnData", "SEND_POWER_ON_DATA", "{\"PowerOnTime\":5400,\"WorkTime\":3100}")]
        [InlineData("ReadProcessesPPStatus", "SEND_PROCESSES_STATUS", "{\"SelectedProcess\":1,\"Processes\":[{\"Process\":1,\"Status\":\"RUN\"")]
        [InlineData("ReadProcessesPPStatus", "SEND_NC_SOFTKEYS_DATA", "[{\"Id\":1,\"Active\":true},{\"Id\":2,\"Active\":false}]")]
        [InlineData("ReadMComandsData", "SEND_M155_DATA", "[{\"Process\":1,\"Message\":\"Check coolant level\"}]")]
        [InlineData("ReadMComandsData", "SEND_M156_DATA", "[{\"Process\":2,\"Message\":\"Clean the chip conveyor\"}]")]
        [InlineData("ReadEnabledFunctionality", "SEND_FUNCTION_DATA", "{\"Name\":\"ToolMeasuring\",\"Enabled\":true}")]
        [InlineData("ReadUserSoftKeysData", "SEND_USER_SOFTKEYS_DATA", "{\"Id\":8,\"Active\":true}")]
        [InlineData("ReadHeadsData", "SEND_HEADS_DATA", "{\"Id\":1,\"Tool\":12,\"Speed\":8000.0}")]
        [InlineData("ReadAxesNamesData", "SEND_AXIS_NAMES_DATA", "[{\"Process\":1,\"Name\":\"X\"},{\"Process\":1,\"Name\":\"Y\"},{\"Process\":2,\"Name\":\"Z\"}]")]
        [InlineData("ReadAxesPositionsData", "SEND_AXES", "{\"Process\":1,\"Positions\":{\"X\":120.5,\"Y\":-30.25}}")]
        [InlineData("ReadMagazinesStatus", "SEND_MAGAZINES_STATUS", "{\"Magazine\":1,\"Action\":\"LOAD\"}")]
        [InlineData("ReadActiveProgramData", "SEND_ACTIVE_PROGRAM_DATA", "{\"Name\":\"PANEL.MPF\",\"Line\":42}")]
        [InlineData("ReadNcMagazineActive", "UPDATE_NC_MAGAZINE_STATUS", "{\"1\":true,\"2\":false}")]
        [InlineData("ReadNcMagazineActive", "ASSISTED_TOOLING_DATA", "{\"Value\":0}")]
        [InlineData("ReadScadaData", "SEND_SCADA_DATA", "[{\"Name\":\"Production\",\"Values\":{\"PartsDone\":4}},{\"Name\":\"Spindle\",\"Values\":{\"SpindleLoad\":37.5}}]")]
        public void WorkerPublishesWhatTheNcHolds(string worker, string topic, string expected)
        {
            var messages = Messages(topic);
            Start(Worker(worker));
            Assert.Contains(expected, NextJson(messages));
        }

        [Fact]
        public void WatchdogTogglesWhilePlcRuns()
        {
            // Seeing Watchdog true and then false shows the worker keeps flipping it instead of
            // setting it once.
            Start(NcFunctions.ManageWatchdog);
            WaitFor(() => Read<bool>("Watchdog"));
            WaitFor(() => !Read<bool>("Watchdog"));
        }

        [Fact]
        public void WatchdogIsLeftWhilePlcIsStopped()
        {
            // Stats is static and holds cycles from earlier tests, so the count is taken before
            // the worker starts. Three more cycles with PlcRunning false must leave Watchdog
            // false.
            nc.Write("PlcRunning", false);
            var cycles = Cycles("ManageWatchdog");
            Start(NcFunctions.ManageWatchdog);
            WaitFor(() => Cycles("ManageWatchdog") >= cycles + 3);
            Assert.False(Read<bool>("Watchdog"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MaintenanceLightFollowsExpiredMaintenances(bool expired)
        {
            // The list is emptied and the light switched on first, so the test sees the worker
            // turn the light off, not a light that was already off.
            if (!expired)
            {
                nc.Write("ExpiredMaintenances", new object[0]);
                nc.Write("MaintenanceLight", true);
            }
            var messages = Messages("SEND_EXPIRED_MAINTENANCES_DATA");
            Start(NcFunctions.ReadExpiredMaintenances);
            // With the file's own data, one maintenance, Id 3, is expired.
            Assert.Equal(expired ? "[{\"Id\":3,\"Name\":\"Spindle lubrication\"}]" : "[]", NextJson(messages));
            WaitFor(() => Read<bool>("MaintenanceLight") == expired);
        }

        [Fact]
        public void MaintenanceWorkerReportsAnExceptionThatEndsIt()
        {
            // A null ExpiredMaintenances is expected to make the worker end within 10 s and write
            // its own name to standard error.
            nc.Write("ExpiredMaintenances", JValue.CreateNull());
            var errors = new StringWriter();
            Console.SetError(errors);
            Assert.True(Start(NcFunctions.ReadExpiredMaintenances).Join(10000));
            Assert.Contains("ReadExpiredMaintenances", errors.ToString());
        }

        [Fact]
        public void SiemensSkipsM156()
        {
            // Changing the shared NcConfig affects later tests only until the next base
            // constructor replaces it.
            ServerConfig.NcConfig.NcVendor = "SIEMENS";
            var m155 = Messages("SEND_M155_DATA");
            var m156 = Messages("SEND_M156_DATA");
            Start(NcFunctions.ReadMComandsData);
            // Waiting for two M155 messages gives the worker time to have published M156 as well,
            // had it done so; none is expected.
            NextJson(m155);
            NextJson(m155);
            Assert.Empty(m156);
        }

        [Theory]
        [InlineData("UpdateToolsData")]
        [InlineData("ReadNcMagazineActive")]
        public void SiemensToolWorkersReturnAtOnce(string worker)
        {
            ServerConfig.NcConfig.NcVendor = "SIEMENS";
            // On Siemens these workers are expected to return within 2 s instead of looping.
            Assert.True(Start(Worker(worker)).Join(2000));
        }

        [Fact]
        public void ToolsAreAllSentFirstThenOnlyTheirChanges()
        {
            var messages = Messages("UPDATE_TOOLS_DATA");
            Start(NcFunctions.UpdateToolsData);
            Assert.Equal("{\"UpdatedStatus\":{\"1\":1,\"2\":2},\"UpdatedLives\":{\"1\":500,\"2\":120}}", NextJson(messages));
            // Tool 1's life falls from 500 to 450 and tool 2's status goes from 2 to 3; every
            // other value stays as it was first read.
            nc.Write("Tools", new[] { new { Id = 1, Status = 1, Life = 450 }, new { Id = 2, Status = 3, Life = 120 } });
            string json;
            // Cycles that ran before the write publish empty change sets; they are skipped until
            // the first one that carries the changes.
            while ((json = NextJson(messages)) == "{\"UpdatedStatus\":{},\"UpdatedLives\":{}}") { }
            Assert.Equal("{\"UpdatedStatus\":{\"2\":3},\"UpdatedLives\":{\"1\":450}}", json);
        }

        [Fact]
        public void FinishedQueueEntriesAreRemovedAndTheSelectedProcessQueueSent()
        {
            var messages = Messages("SEND_QUEUE_DATA");
            Start(NcFunctions.ReadPartProgramQueueData);
            // Only the selected process's queue is sent; afterwards the NC's Queue is expected to
            // hold just PANEL.MPF and FRAME.MPF.
            Assert.Equal("[{\"Process\":1,\"Program\":\"PANEL.MPF\",\"Repetitions\":10,\"Done\":4}]", NextJson(messages));
            Assert.Equal(new[] { "PANEL.MPF", "FRAME.MPF" }, Read<List<DTOQueueModel>>("Queue").Select(entry => entry.Program));
        }

        [Fact]
        public void FailedReadIsReportedAndNothingSent()
        {
            // A string where a list is expected makes the read fail to convert. The stub's error
            // message starts with the variable name, so the expected report contains Alarms.
            nc.Write("Alarms", "not a list");
            var errors = new StringWriter();
            Console.SetError(errors);
            var messages = Messages("SEND_ALARMS");
            Start(NcFunctions.ReadAlarms);
            WaitFor(() => errors.ToString().Contains("Alarms"));
            // Checked right after the report appears, so it covers only the messages published up
            // to that point.
            Assert.Empty(messages);
        }

        [Fact]
        public void WorkerRecoversWhenTheNcComesBack()
        {
            var messages = Messages("SEND_ALARMS");
            Start(NcFunctions.ReadAlarms);
            NextJson(messages);
            // Moving the memory file away stands for a lost controller; NC_IsConnected turns false
            // once the file is missing.
            File.Move(memoryPath, memoryPath + ".away");
            Thread.Sleep(500);
            // Drains the messages published before the loss was noticed, then expects nothing for
            // 500 ms.
            while (messages.TryTake(out _)) { }
            Assert.False(messages.TryTake(out _, 500));
            File.Move(memoryPath + ".away", memoryPath);
            // A message after the file returns shows the worker reconnected without help.
            NextJson(messages);
        }

        [Fact]
        public void AbortedWorkerClosesTheNcChannel()
        {
            var messages = Messages("SEND_ALARMS");
            var worker = Start(NcFunctions.ReadAlarms);
            NextJson(messages);
            // nc is a separate NumericalControl, but the channel flag is static, so this sees the
            // worker's channel.
            Assert.True(nc.NC_IsConnected());
            worker.Abort();
            worker.Join();
            // After the abort the flag is expected to be false, so the worker must close the
            // channel while it unwinds.
            Assert.False(nc.NC_IsConnected());
        }

        [Fact]
        public void SleepIsTheRestOfThePeriodAndNeverNegative()
        {
            // A 500 ms period with 120 ms spent leaves 380; 250 spent of a 100 ms period would
            // give -150, which is clamped to 0.
            Assert.Equal(380, ThreadsSupportFunctions.CalcSleepTime(500, 120));
            Assert.Equal(0, ThreadsSupportFunctions.CalcSleepTime(100, 250));
        }
    }
}
