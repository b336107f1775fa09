/*
 * Tests the connector workers against a Redis server from the RedisServer fixture and the
 * file-backed NC. The constructor empties Redis and points the Redis connection, the MTC folder
 * and the languages folder at test locations, so each test starts from the same state.
 * CmsConnectReady and the endpoint are static, so they survive between tests. Each test that
 * depends on them sets them itself.
 */
using CMS_CORE_Library.Models.DataStructures;
using Step.Config;
using Step.Core.ThreadsFunctions;
using Step.Model;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Step.Core.Tests
{
    public class CmsConnectTests : NcTestBase, IClassFixture<RedisServer>
    {
        private readonly IDatabase redis;

        public CmsConnectTests(RedisServer server)
        {
            redis = server.Database;
            // FLUSHALL clears every database on the server, so keys left by an earlier test cannot
            // satisfy these asserts.
            redis.Execute("FLUSHALL");
            ServerStartupConfig.RedisConnection = server.Connection;
            ServerStartupConfig.MTCFolderPath = folder;
            ServerStartupConfig.MTCApplicationName = "MtcTestApp";
            ServerStartupConfig.LanguagesFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages");
        }

        /// <summary>
        /// Builds one M154 record as the NC holds it: a process number and its parameter strings,
        /// the first being SOUR or MTC here.
        /// </summary>
        private static M154DataModel M154(int process, params string[] parameters)
        {
            return new M154DataModel { Process = process, Parameters = parameters.ToList() };
        }

        [Fact]
        public void ReadyM154WorkerWritesSourMessagesToRedisAndAcknowledgesAll()
        {
            ServerStartupConfig.CmsConnectReady = true;
            // Process 1's SOUR currprog has no value, process 3's record is MTC, and ToolChange is
            // not one of the hash fields. The asserts expect lowercase currprog and repsdone to
            // land in Name and RepsDone for process 2 only. ToolChange and T5 are expected to be
            // joined into one notification.
            nc.Write("M154", new[]
            {
                M154(1, "SOUR", "currprog"),
                M154(2, "SOUR", "currprog", "PANEL.MPF"), M154(2, "SOUR", "RepsTarget", "10"), M154(2, "SOUR", "repsdone", "4"),
                M154(2, "SOUR", "ToolChange", "T5"), M154(3, "MTC", "currprog", "DOOR.MPF")
            });
            var worker = Start(CmsConnectFunctions.ReadM154Data);
            // Waits until the notification is written and the NC's M154 list is empty, which
            // acknowledges all six records, including those that wrote nothing.
            WaitFor(() => redis.ListLength("Production:2:Notifications") == 1 && Read<List<M154DataModel>>("M154").Count == 0);
            var production = new Dictionary<string, string> { ["Name"] = "PANEL.MPF", ["RepsTarget"] = "10", ["RepsDone"] = "4" };
            Assert.Equal(production, redis.HashGetAll("Production:2").ToStringDictionary());
            Assert.Equal("ToolChangeT5", redis.ListGetByIndex("Production:2:Notifications", 0));
            Assert.False(redis.KeyExists("Production:1") || redis.KeyExists("Production:3"));
            // The worker keeps looping after it has handled the batch.
            Assert.True(worker.IsAlive);
        }

        [Fact]
        public void M154WorkerWithoutConnectorWritesMtcMessagesToTheStatusFile()
        {
            // Without the connector, MTC records are expected to update CmsGeneralStatus.mtc.
            // CURRPROG replaces the value of the existing CurrProg line, whose spelling is kept.
            // Operator and Shift are added as new lines, and a record without a value writes an
            // empty one. Exactly one record stays in the NC list.
            ServerStartupConfig.CmsConnectReady = false;
            var statusFile = Path.Combine(folder, "DATA", "CmsGeneralStatus.mtc");
            Directory.CreateDirectory(Path.GetDirectoryName(statusFile));
            File.WriteAllLines(statusFile, new[] { "Path_01_CurrProg|OLD.MPF", "Path_01_PartId|P-1" });
            nc.Write("M154", new[] { M154(1, "MTC", "CURRPROG", "NEW.MPF"), M154(2, "MTC", "Operator", "Anna"), M154(3, "MTC", "Shift"), M154(4, "MTC") });
            var worker = Start(CmsConnectFunctions.ReadM154Data);
            WaitFor(() => Read<List<M154DataModel>>("M154").Count == 1);
            var cycles = Cycles("ReadM154Data");
            // Two more cycles give the worker time to rewrite the file or fail; the IsAlive test
            // ends the wait early if it died, so the next assert reports that instead of a
            // timeout.
            WaitFor(() => Cycles("ReadM154Data") >= cycles + 2 || !worker.IsAlive);
            Assert.True(worker.IsAlive);
            Assert.Equal(new[] { "Path_01_CurrProg|NEW.MPF", "Path_01_PartId|P-1", "Path_02_Operator|Anna", "Path_03_Shift|" }, File.ReadAllLines(statusFile));
        }

        /// <summary>
        /// Both rows offer it, so AlarmsConfig:It is filled in each; the current language's hash is
        /// expected to hold German when de is offered and English otherwise.
        /// </summary>
        [Theory]
        [InlineData(new[] { "en", "it", "de" }, "Not-Halt gedrückt")]
        [InlineData(new[] { "en", "it" }, "Emergency stop pressed")]
        public void SetupWritesTheAlarmTranslationsOfTheLanguagesTheNcOffers(string[] ncLanguages, string currentAlarm)
        {
            nc.Write("Languages", ncLanguages);
            // Join returning true within 10 s shows the setup worker ends by itself instead of
            // looping.
            Assert.True(Start(CmsConnectFunctions.SetupCmsConnect).Join(10000));
            Assert.Equal("Emergency stop pressed", redis.HashGet("AlarmsConfig:En", "1001"));
            Assert.Equal(ncLanguages.Contains("it") ? "Emergenza premuta" : null, (string)redis.HashGet("AlarmsConfig:It", "1001"));
            Assert.Equal(currentAlarm, redis.HashGet("AlarmsConfig:Curr", "1001"));
        }

        [Fact]
        public void SetupWithoutRedisReportsTheErrorAndEnds()
        {
            // Port 1 of the local host with a 200 ms connect timeout makes the connect fail well
            // inside the 10 s join.
            ServerStartupConfig.RedisConnection = "127.0.0.1:1,connectTimeout=200";
            var errors = new StringWriter();
            // Console.SetError redirects standard error for the whole process, so the worker
            // thread's report is captured here too.
            Console.SetError(errors);
            Assert.True(Start(CmsConnectFunctions.SetupCmsConnect).Join(10000));
            Assert.Contains(Constants.CMS_CONNECT_SETUP_ALARM_MESSAGE, errors.ToString());
        }

        [Theory]
        [InlineData("connector-endpoint", true)]
        [InlineData("", false)]
        public void ConnectorIsReadyOnlyWithAnEndpoint(string endpoint, bool ready)
        {
            // An empty endpoint is expected to leave the connector not ready, and any other to
            // make it ready.
            ServerStartupConfig.CmsConnectEndpoint = endpoint;
            CmsConnectFunctions.SetupCmsConnectConnection();
            Assert.Equal(ready, ServerStartupConfig.CmsConnectReady);
        }
    }
}
