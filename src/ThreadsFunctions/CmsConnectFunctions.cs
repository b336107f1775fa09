/*
 * Static entry points meant to run on worker threads, which tie the numerical control's M154
 * messages to the CMS Connect side. ReadM154Data connects an NcAdapter once and then polls about
 * every 500 ms. On each pass it starts or kills the external MTC process according to the
 * visibility flag the control reports. It then sends each message either to Redis through
 * RedisController or into a pipe-separated key/value file, depending on
 * ServerStartupConfig.CmsConnectReady. SetupCmsConnect pushes PLC alarm translations for up to
 * three languages into the English, Italian and current-language Redis slots.
 * SetupCmsConnectConnection only builds the SDK wrapper.
 */
using CMS_CORE_Library.Models.DataStructures;
using Step.CmsConnectManager;
using Step.Config;
using Step.Database.Controllers;
using Step.Model;
using Step.Model.DTOModels;
using Step.NC;
using Step.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using static Step.Model.Constants;

namespace Step.Core.ThreadsFunctions {
    public class CmsConnectFunctions {
        /// <summary>
        /// The loop ends only when a ThreadAbortException is caught, which disposes the adapter;
        /// any other exception leaves the method without disposing it.
        /// </summary>
        public static void ReadM154Data()
        {
            NcAdapter ncAdapter = new NcAdapter();
            Stopwatch stopWatch = new Stopwatch();
            List<M154DataModel> m154Data;
            bool isAppVisible;

            try
            {
                // Connect to the library
                var error = ncAdapter.Connect();
                // A failed connect is passed to ManageLibraryError, and execution still moves on
                // into the polling loop.
                if (error.errorCode != CMS_CORE_Library.Models.Constants.CMS_ERROR_VALUES.ERR_CODE_NONE)
                    ThreadsSupportFunctions.ManageLibraryError(error);

                while(true)
                {
                    stopWatch.Restart();
                    // Each pass first checks the connection; when it is down, the pass calls
                    // RestoreConnection instead of reading messages.
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        error = ncAdapter.GetM154Data(out m154Data, out isAppVisible);
                        if (error.IsError()) ThreadsSupportFunctions.ManageLibraryError(error);

                        // On-demand opening/closing MTC
                        var mtcAppPath = Path.Combine(ServerStartupConfig.MTCFolderPath, $"{ServerStartupConfig.MTCApplicationName}.exe");
                        if (ServerStartupConfig.MTCFolderPath != "")
                        {
                            // GetProcessesByName takes the name without the ".exe" extension,
                            // which is why the bare MTCApplicationName is used here.
                            var processList = Process.GetProcessesByName(ServerStartupConfig.MTCApplicationName);
                            if (!isAppVisible)
                            {
                                // Only the first matching process is killed on a pass; any extra
                                // instances are still listed on the next pass and are killed then.
                                if (processList.Count() > 0)
                                {
                                    // CLOSE MTC
                                    processList[0].Kill();
                                }
                            }
                            else
                            {
                                // A new instance starts only when none is running and the
                                // executable exists. Its working directory is set to the
                                // executable's folder so the process resolves relative files from
                                // there.
                                if (processList.Count() == 0)
                                {
                                    if (File.Exists(mtcAppPath))
                                    {
                                        var startInfo = new ProcessStartInfo(mtcAppPath);
                                        var dirInfo = new FileInfo(mtcAppPath).Directory;
                                        if (dirInfo != null)
                                        {
                                            startInfo.WorkingDirectory = dirInfo.FullName;
                                            //CREATE AND SHOW MTC
                                            Process.Start(startInfo);
                                        }
                                    }
                                }
                            }
                        }

                        foreach (var m154 in m154Data)
                        {
                            // The flag is read again for every message, so one batch can be split
                            // between the Redis path and the file path if the flag changes midway.
                            if (ServerStartupConfig.CmsConnectReady)
                            {
                                // The "SOUR" test is case-sensitive, but the subcommand below is
                                // lowercased, so "CurrProg" and "currprog" both match.
                                if (m154.Parameters.Count() >= 2 && m154.Parameters[0] == "SOUR")
                                {
                                    switch (m154.Parameters[1].ToLower())
                                    {
                                        case "currprog":
                                            {
                                                // A value-less currprog, repstarget or repsdone
                                                // message is skipped, and still acknowledged below.
                                                if (m154.Parameters.Count() < 3) break;
                                                RedisController.WriteProductionName(m154.Process, m154.Parameters[2]);
                                                break;
                                            }
                                        case "repstarget":
                                            {
                                                if (m154.Parameters.Count() < 3) break;
                                                RedisController.WriteProductionRepsTarget(m154.Process, m154.Parameters[2]);
                                                break;
                                            }
                                        case "repsdone":
                                            {
                                                if (m154.Parameters.Count() < 3) break;
                                                RedisController.WriteProductionRepsDone(m154.Process, m154.Parameters[2]);
                                                break;
                                            }
                                        default:
                                            {
                                                // Unknown subcommands are kept in their original
                                                // case and joined to the value with no separator.
                                                // For example, ["SOUR","Door","Open"] writes the
                                                // notification "DoorOpen".
                                                var message = m154.Parameters[1];
                                                if (m154.Parameters.Count() > 2)
                                                    message += m154.Parameters[2];

                                                RedisController.WriteProductionNotification(m154.Process, message);
                                                break;
                                            }
                                    }
                                }

                                //ACK the library
                                error = ncAdapter.WriteM154Ack(m154.Process);
                                // This acknowledgement sits outside the "SOUR" check, so every
                                // message read while CmsConnectReady is set is acknowledged,
                                // including ones that were not written.
                                if (error.IsError()) ThreadsSupportFunctions.ManageLibraryError(error);
                            }
                            else
                            {
                                // Write into file
                                var row = $"Path_0{m154.Process}_";
                                // The value stays empty when the message has no third parameter,
                                // and the row is still written.
                                var value = "";
                                // Only messages whose first parameter is "MTC" and that carry a
                                // subcommand are written; the others are neither written nor
                                // acknowledged in this branch.
                                if (m154.Parameters.Count() >= 2 && m154.Parameters[0] == "MTC")
                                {
                                    switch (m154.Parameters[1].ToLower())
                                    {
                                        // Known subcommands are mapped to fixed key spellings. For
                                        // example, process 1 with ["MTC","partid","A7"] gives the
                                        // key "Path_01_PartId" and the line "Path_01_PartId|A7".
                                        case "currprog":
                                            {
                                                row += "CurrProg";
                                                break;
                                            }
                                        case "partid":
                                            {
                                                row += "PartId";
                                                break;
                                            }
                                        default:
                                            {
                                                // Any other subcommand is appended exactly as
                                                // received, so differently cased forms produce
                                                // separate keys.
                                                row += m154.Parameters[1];
                                                break;
                                            }
                                    }

                                    if (m154.Parameters.Count() > 2)
                                        value = m154.Parameters[2];

                                    if (!Directory.Exists(Path.Combine(ServerStartupConfig.MTCFolderPath, "DATA")))
                                        Directory.CreateDirectory(Path.Combine(ServerStartupConfig.MTCFolderPath, "DATA"));

                                    var filePath = Path.Combine(ServerStartupConfig.MTCFolderPath, "DATA", "CmsGeneralStatus.mtc");
                                    if (!File.Exists(filePath))
                                    {
                                        // The empty file is created and its handle is released at
                                        // once, so ReadAllLines below can open it.
                                        using (File.Create(filePath))
                                        {
                                        }
                                    }

                                    var linesInFile = File.ReadAllLines(filePath).ToList();
                                    var isVarPresent = false;
                                    // Each line's key is the text before its first '|'. The search
                                    // stops at the first match, so a key that appears twice only
                                    // has its first line updated.
                                    for (var i = 0; i < linesInFile.Count() && !isVarPresent; i++)
                                    {
                                        var parts = linesInFile[i].Split('|');
                                        if (parts[0] == row)
                                        {
                                            isVarPresent = true;
                                            linesInFile[i] = $"{row}|{value}";
                                        }
                                    }

                                    // A key not found in the file is added at the end, so lines
                                    // keep the order in which keys were first seen.
                                    if (!isVarPresent)
                                        linesInFile.Add($"{row}|{value}");

                                    // The whole file is rewritten for every message, not once per
                                    // batch.
                                    File.WriteAllLines(filePath, linesInFile.ToArray());

                                    //ACK the library
                                    error = ncAdapter.WriteM154Ack(m154.Process);
                                    // The acknowledgement comes only after the file write
                                    // succeeds; an IO exception before this point leaves the
                                    // message unacknowledged.
                                    if (error.IsError()) ThreadsSupportFunctions.ManageLibraryError(error);
                                }
                            }
                        }
                    }
                    else
                    {
                        //Disconnected, try connecting again
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    stopWatch.Stop();
                    // The pass's elapsed time is recorded under this method's name, and the sleep
                    // is computed from the 500 ms target and that same elapsed time.
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, stopWatch.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(500, (int)stopWatch.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
        }

        public static void SetupCmsConnect()
        {
            var ncAdapter = new NcAdapter();
            try
            {
                // A null language list ends the setup before anything is written to Redis.
                var languages = LanguageController.GetLanguageListFromDirectory();
                if (languages == null)
                    return;

                var error = ncAdapter.numericalControl.NC_GetAvailableLanguages(out ICollection<System.Globalization.CultureInfo> supportedLanguages);
                if (error.IsError())
                    ThreadsSupportFunctions.ManageLibraryError(error);

                // Only directory languages whose IsoId exactly equals a two-letter code reported
                // by the control are kept, in their original order.
                languages = languages.Where(x => supportedLanguages.Any(y => y.TwoLetterISOLanguageName == x.IsoId)).ToList();
                // The counter limits the loop to the first three filtered languages.
                var counter = 1;
                Dictionary<string, string> enAlarms = null;
                Dictionary<string, string> itAlarms = null;
                Dictionary<string, string> currAlarms = null;
                foreach (var language in languages)
                {
                    var tmpAlarms = ThreadsSupportFunctions.GetPlcAlarmsTranslations(language.IsoId);

                    // English and Italian have dedicated slots, and every other language goes to
                    // the current slot. With English, German and French, the current slot is
                    // written twice and ends up holding French.
                    if (language.IsoId.ToLower() == "en")
                    {
                        enAlarms = tmpAlarms;
                        // A failed Redis write is reported through ManageError, and the remaining
                        // languages are still processed.
                        if (!RedisController.WriteAlarmsConfigEn(tmpAlarms))
                            ExceptionManager.ManageError(ERROR_LEVEL.INTERNAL, Constants.CMS_CONNECT_SETUP_ALARM_MESSAGE, false);
                    }
                    else if (language.IsoId.ToLower() == "it")
                    {
                        itAlarms = tmpAlarms;
                        if (!RedisController.WriteAlarmsConfigIt(tmpAlarms))
                            ExceptionManager.ManageError(ERROR_LEVEL.INTERNAL, Constants.CMS_CONNECT_SETUP_ALARM_MESSAGE, false);
                    }
                    else
                    {
                        currAlarms = tmpAlarms;
                        if (!RedisController.WriteAlarmsConfigCurr(tmpAlarms))
                            ExceptionManager.ManageError(ERROR_LEVEL.INTERNAL, Constants.CMS_CONNECT_SETUP_ALARM_MESSAGE, false);
                    }

                    // The break comes after the write, so the third language is still stored
                    // before the loop stops.
                    if (counter == 3) //Max number of languages supported by CMS Connect
                        break;

                    ++counter;
                }

                // With fewer than three languages and the current-language slot left unwritten
                // by the loop, the slot is filled with English, or with Italian when English is
                // absent; otherwise it keeps what the loop wrote. For example, English plus German
                // leaves German in the current slot.
                if (languages.Count < 3 && currAlarms == null && enAlarms != null)
                {
                    if (!RedisController.WriteAlarmsConfigCurr(enAlarms))
                        ExceptionManager.ManageError(ERROR_LEVEL.INTERNAL, Constants.CMS_CONNECT_SETUP_ALARM_MESSAGE, false);
                }
                else if (languages.Count < 3 && currAlarms == null && itAlarms != null)
                {
                    if (!RedisController.WriteAlarmsConfigCurr(itAlarms))
                        ExceptionManager.ManageError(ERROR_LEVEL.INTERNAL, Constants.CMS_CONNECT_SETUP_ALARM_MESSAGE, false);
                }
            }
            catch (ThreadAbortException)
            {
                // Disposal happens only on thread abort; other exceptions propagate without it.
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// The method has no await, so it runs synchronously. Its only effect is constructing the
        /// wrapper, whose reference is discarded, so any connection setup must happen inside that
        /// constructor.
        /// </summary>
        public async static void SetupCmsConnectConnection()
        {
            new MConnectSDKWrapper();
        }
    }
}
