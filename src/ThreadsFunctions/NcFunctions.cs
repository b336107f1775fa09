/*
 * Runs the background polling loops that read data from the numerical control and push it to the
 * rest of the server through MessageServices topics. Each public method is a whole thread body: it
 * builds its own adapter, connects once, then loops forever. In each cycle it checks the
 * connection, reads one or two sets of data, publishes them on success, records its cycle time
 * with UpdateStat under its own method name, and sleeps for a period derived from a fixed base.
 * The loops share no state except the global ServerConfig and the message bus, since every thread
 * owns a separate adapter instance. A ThreadAbortException ends a loop and disposes its adapter.
 * UpdateToolsData and ReadNcMagazineActive return at once when the configured vendor is Siemens.
 */
using TALDAREN_CORE_Library.Models;
using Step.Config;
using Step.Model.DTOModels;
using Step.Model.DTOModels.Scada;
using Step.Model.Enums;
using Step.NC;
using Step.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Step.Model.DTOModels.AlarmModels;
using Step.Model.DTOModels.ToolModels;
using TeamDev.SDK.MVVM;
using static CMS_CORE_Library.Models.Constants;
using static Step.Model.Constants;

namespace Step.Core.ThreadsFunctions
{
    /// <summary>
    /// Holds only static thread bodies and no fields, so all per-loop state lives in each method's
    /// locals.
    /// </summary>
    public static class NcFunctions
    {
        /// <summary>
        /// Keeps the control's watchdog serviced on a 500 ms base period. The result of
        /// ncAdapter.ManageWatchdog is compared with the DataStructures constants by equality
        /// rather than through errorCode. It is not passed to ManageLibraryError, so watchdog
        /// results are not reported by this loop.
        /// </summary>
        public static void ManageWatchdog()
        {
            // The adapter belongs to this thread alone and is disposed only in the
            // ThreadAbortException handler at the end.
            NcAdapter ncAdapter = new NcAdapter();
            Stopwatch timer = new Stopwatch();
            // Counts cycles in which the PLC reported not running. It stops at 4 and drops back to
            // 0 on the first cycle that returns NO_ERROR.
            int watchdogCounter = 0;
            try
            {
                // A failed initial connect is only reported. The loop still starts, and the
                // per-cycle NC_IsConnected check decides whether to read or to try reconnecting.
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    // Restart zeroes and starts the stopwatch, so each measurement covers only
                    // this cycle's work.
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        err = ncAdapter.ManageWatchdog();
                        // Any result other than these two constants leaves the counter unchanged.
                        // Example: three not-running cycles, then an unrelated error, then not
                        // running again gives 4; further not-running results hold it at 4.
                        if (err == DataStructures.PLC_NOT_RUNNING_ERROR)
                        {
                            // Caps the count at 4, so a long outage cannot keep increasing it.
                            if (watchdogCounter < 4)
                            {
                                watchdogCounter++;
                            }
                        }
                        else if (err == DataStructures.NO_ERROR)
                        {
                            watchdogCounter = 0;
                        }
                    }
                    else
                    {
                        // RestoreConnection takes no argument, so this thread's adapter is not
                        // handed to it. The next cycle checks NC_IsConnected again.
                        ThreadsSupportFunctions.RestoreConnection();
                    }
                    // Stopping before UpdateStat and the sleep limits the recorded time to the
                    // cycle's work. The same value is then fed to CalcSleepTime.
                    timer.Stop();
                    // The reflected method name, here "ManageWatchdog", is the key under which the
                    // cycle time is recorded, so renaming the method changes that key.
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    // The sleep length comes from CalcSleepTime, given the 500 ms base and the
                    // measured work time cast to int.
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(500, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                // On .NET Framework the abort is rethrown automatically at the end of this
                // handler, so disposing the adapter is the last thing the thread does.
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// Polls NC alarms on a 200 ms base period and publishes them as one DTOAlarmsModel on
        /// "SEND_ALARMS". A failed read publishes nothing for that cycle.
        /// </summary>
        public static void ReadAlarms()
        {
            NcAdapter ncAdapter = new NcAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        // The out model is used only on success. On error it is dropped, and
                        // ManageLibraryError receives the error instead.
                        err = ncAdapter.GetNcAlarms(out DTOAlarmsModel dtoAlarmModel);

                        if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE)
                        {
                            ThreadsSupportFunctions.ManageLibraryError(err);
                        }
                        else
                            MessageServices.Current.Publish("SEND_ALARMS", null, dtoAlarmModel);
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(200, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// Same loop shape as ReadAlarms. It reads power-on data on a 400 ms base period and
        /// publishes it on "SEND_POWER_ON_DATA" only when the read reports no error.
        /// </summary>
        public static void ReadPowerOnData()
        {
            NcAdapter ncAdapter = new NcAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        err = ncAdapter.GetPowerOnData(out DTOPowerOnDataModel DTOPowerOnData);
                        if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE)
                        {
                            ThreadsSupportFunctions.ManageLibraryError(err);
                        }
                        else
                            MessageServices.Current.Publish("SEND_POWER_ON_DATA", null, DTOPowerOnData);
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(400, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// Reads process status and NC soft keys together on a 200 ms base period. The two topics
        /// are published as a pair, so a failure of either read publishes neither.
        /// </summary>
        public static void ReadProcessesPPStatus()
        {
            NcAdapter ncAdapter = new NcAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        err = ncAdapter.GetProcessesData(out DTOProcessesDataModel DTOProcessData);
                        if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE)
                        {
                            ThreadsSupportFunctions.ManageLibraryError(err);
                        }
                        else
                        {
                            // Soft keys are read only after the process data read succeeds, so a
                            // process read error skips this second call for the cycle.
                            err = ncAdapter.GetNcSoftKeys(out List<DTONcSoftKeyModel> DTONcSoftKeys);
                            if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE)
                            {
                                ThreadsSupportFunctions.ManageLibraryError(err);
                            }
                            else
                            {
                                // Process status is always published before the soft keys within a
                                // cycle.
                                MessageServices.Current.Publish("SEND_PROCESSES_STATUS", null, DTOProcessData);
                                MessageServices.Current.Publish("SEND_NC_SOFTKEYS_DATA", null, DTONcSoftKeys);
                            }
                        }
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(200, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// Polls M155 inputs and, unless the vendor is Siemens, M156 inputs on a 200 ms base
        /// period, publishing each list on its own topic.
        /// </summary>
        public static void ReadMComandsData()
        {
            NcAdapter ncAdapter = new NcAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        err = ncAdapter.GetM155Data(out List<DTOM155InputModel> DTOM155Inputs);
                        if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE)
                        {
                            ThreadsSupportFunctions.ManageLibraryError(err);
                        }
                        else
                        {
                            // M155 data is published before M156 is read, so an M156 failure does
                            // not hold back the M155 update already sent.
                            MessageServices.Current.Publish("SEND_M155_DATA", null, DTOM155Inputs);
                            // The check compares the configured string with the enum name. Only a
                            // value equal to VENDORS.SIEMENS.ToString() skips M156; any other
                            // string, including an unrecognized one, takes the M156 path.
                            if (ServerConfig.NcConfig.NcVendor != VENDORS.SIEMENS.ToString())
                            {
                                err = ncAdapter.GetM156Data(out List<DTOM156InputModel> DTOM156Inputs);
                                // This check uses IsError() where the M155 check uses errorCode.
                                // The success branch publishes the list on "SEND_M156_DATA".
                                if (err.IsError()) ThreadsSupportFunctions.ManageLibraryError(err);
                                else MessageServices.Current.Publish("SEND_M156_DATA", null, DTOM156Inputs);
                            }
                        }
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(200, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// Reads which runtime functions are mapped on the NC on a 200 ms base period. It publishes
        /// the list on "SEND_FUNCTION_DATA" when the read succeeds.
        /// </summary>
        public static void ReadEnabledFunctionality()
        {
            NcAdapter ncAdapter = new NcAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        err = ncAdapter.GetFunctionsMappedWithNC(out List<DTORuntimeFunctionalityModel> DTOEnabledFunction);
                        if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE)
                        {
                            ThreadsSupportFunctions.ManageLibraryError(err);
                        }
                        else
                            MessageServices.Current.Publish("SEND_FUNCTION_DATA", null, DTOEnabledFunction);
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(200, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// Checks expired maintenances with a fixed 30 s sleep instead of CalcSleepTime, so the
        /// work time is recorded but does not change the wait. It is the only loop here that also
        /// catches general exceptions: the handler logs through ExceptionManager at INTERNAL level,
        /// disposes the adapter and lets the method return.
        /// </summary>
        public static void ReadExpiredMaintenances()
        {
            NcAdapter ncAdapter = new NcAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        err = ncAdapter.GetExpiredMaintenances(out List<DTOExpiredMaintenanceModel> DTOMaintenanceInputs);
                        if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE)
                        {
                            ThreadsSupportFunctions.ManageLibraryError(err);
                        }
                        else
                            MessageServices.Current.Publish("SEND_EXPIRED_MAINTENANCES_DATA", null, DTOMaintenanceInputs);
                        //fallback in case light isn't sent to plc
                        err = ncAdapter.ManageCandies();
                        // ManageCandies runs on every connected cycle, whatever the maintenance
                        // read returned. Its own error goes to ManageLibraryError separately.
                        if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    // With a fixed 30000 ms sleep, a cycle whose work takes 2 s starts the next
                    // cycle about 32 s after it began.
                    Thread.Sleep(30000);
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
            catch (Exception ex)
            {
                // The logged text is the method name, a colon and the exception message, such as
                // "ReadExpiredMaintenances: " followed by ex.Message.
                ExceptionManager.ManageError(ERROR_LEVEL.INTERNAL, $"{MethodBase.GetCurrentMethod().Name}: {ex.Message}", false);
                // After this handler the method returns, so maintenance polling stops on this
                // thread.
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// Publishes the user soft key list on "SEND_USER_SOFTKEYS_DATA" on a 200 ms base period
        /// when the read succeeds.
        /// </summary>
        public static void ReadUserSoftKeysData()
        {
            NcAdapter ncAdapter = new NcAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        err = ncAdapter.GetUserSoftKeys(out List<DTOUserSoftKeyModel> DTOUserSoftKeys);
                        if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE)
                        {
                            ThreadsSupportFunctions.ManageLibraryError(err);
                        }
                        else
                            MessageServices.Current.Publish("SEND_USER_SOFTKEYS_DATA", null, DTOUserSoftKeys);
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(200, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// Heads data uses a 500 ms base period and is published on "SEND_HEADS_DATA" only after a
        /// successful read.
        /// </summary>
        public static void ReadHeadsData()
        {
            NcAdapter ncAdapter = new NcAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        err = ncAdapter.GetHeadsData(out List<DTOHeadModel> DTOHeadsInput);
                        if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE)
                        {
                            ThreadsSupportFunctions.ManageLibraryError(err);
                        }
                        else
                            MessageServices.Current.Publish("SEND_HEADS_DATA", null, DTOHeadsInput);
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(500, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// Polls axis names on an 800 ms base, the longest CalcSleepTime base among the loops that
        /// use NcAdapter.
        /// </summary>
        public static void ReadAxesNamesData()
        {
            NcAdapter ncAdapter = new NcAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        err = ncAdapter.ReadAxisData(out List<DTOAxisNameModel> DTOAxesNames);
                        // On success the list of DTOAxisNameModel is published on
                        // "SEND_AXIS_NAMES_DATA". On failure nothing is published for the cycle.
                        if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);
                        else MessageServices.Current.Publish("SEND_AXIS_NAMES_DATA", null, DTOAxesNames);
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(800, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// Axis positions use the shortest base period in this class, 100 ms. They are read through
        /// GetAxesPositionsBySelectedProcess and published on "SEND_AXES".
        /// </summary>
        public static void ReadAxesPositionsData()
        {
            NcAdapter ncAdapter = new NcAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);


                while (true)
                {
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        err = ncAdapter.GetAxesPositionsBySelectedProcess(out DTOAxesModel DTOAxesData);
                        if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);
                        else MessageServices.Current.Publish("SEND_AXES", null, DTOAxesData);
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    // With a 100 ms base, a slow read takes a large share of the period. The
                    // measured time passed here is what the sleep is derived from.
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(100, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// Uses a SiemensToolTableAdapter instead of NcAdapter and has no vendor check of its own.
        /// It polls magazine status on a 1000 ms base and publishes a DTOMagazineActionModel on
        /// "SEND_MAGAZINES_STATUS".
        /// </summary>
        public static void ReadMagazinesStatus()
        {
            SiemensToolTableAdapter siemensToolTableAdapter = new SiemensToolTableAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = siemensToolTableAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    // The connection check goes through this adapter's own numericalControl,
                    // separate from the NcAdapter threads.
                    if (siemensToolTableAdapter.numericalControl.NC_IsConnected())
                    {
                        err = siemensToolTableAdapter.GetMagazineStatus(out DTOMagazineActionModel DTOMagazineAction);

                        if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE)
                        {
                            ThreadsSupportFunctions.ManageLibraryError(err);
                        }
                        else
                            MessageServices.Current.Publish("SEND_MAGAZINES_STATUS", null, DTOMagazineAction);
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(1000, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                // Only this adapter is disposed when the thread is aborted.
                siemensToolTableAdapter.Dispose();
            }
        }

        /// <summary>
        /// Reads active program information through an NcFileAdapter on a 400 ms base period. It
        /// publishes the information on "SEND_ACTIVE_PROGRAM_DATA" when IsError() is false.
        /// </summary>
        public static void ReadActiveProgramData()
        {
            NcFileAdapter ncAdapter = new NcFileAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        err = ncAdapter.GetActiveProgramInfo(out DTOActiveProgramDataModel DTOProgramInfo);

                        if (err.IsError())
                        {
                            ThreadsSupportFunctions.ManageLibraryError(err);
                        }
                        else
                            MessageServices.Current.Publish("SEND_ACTIVE_PROGRAM_DATA", null, DTOProgramInfo);
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(400, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// Publishes changed tool status and tool life values on a 1000 ms base period. On a
        /// Siemens control it returns before connecting, so no loop runs.
        /// </summary>
        public static void UpdateToolsData()
        {
            NcToolTableAdapter ncToolTableAdapter = new NcToolTableAdapter();
            Stopwatch timer = new Stopwatch();

            // The vendor check sits before the try block, so the Siemens path never reaches
            // Connect.
            if (ServerConfig.NcConfig.NcVendor == VENDORS.SIEMENS.ToString()) return;
            try
            {
                var err = ncToolTableAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncToolTableAdapter.numericalControl.NC_IsConnected())
                    {
                        // Status values are keyed by int and held as byte; lives are keyed by int
                        // and held as uint. Both dictionaries go into one DTONewToolDataModel.
                        err = ncToolTableAdapter.GetUpdatedToolsData(out Dictionary<int, byte> updatedToolStatus,
                            out Dictionary<int, uint> updatedToolLives);
                        if (err.IsError()) ThreadsSupportFunctions.ManageLibraryError(err);

                        // This publish is not inside an else, so it also runs after an error,
                        // carrying whatever the two out dictionaries hold at that point.
                        MessageServices.Current.Publish("UPDATE_TOOLS_DATA", null, new DTONewToolDataModel
                        {
                            UpdatedStatus = updatedToolStatus,
                            UpdatedLives = updatedToolLives
                        });
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(1000, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncToolTableAdapter.Dispose();
            }
        }

        /// <summary>
        /// The vendor check comes first, so on Siemens the method returns before creating any
        /// adapter. Otherwise it polls which NC magazines are active, and the assisted tooling end
        /// value, on a 500 ms base period.
        /// </summary>
        public static void ReadNcMagazineActive()
        {
            if (ServerConfig.NcConfig.NcVendor == VENDORS.SIEMENS.ToString()) return;
            NcToolTableAdapter ncToolTableAdapter = new NcToolTableAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncToolTableAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncToolTableAdapter.numericalControl.NC_IsConnected())
                    {
                        // The magazine map is keyed by int with a bool active flag and is
                        // published on "UPDATE_NC_MAGAZINE_STATUS".
                        err = ncToolTableAdapter.GetNcMagazineStatus(out Dictionary<int, bool> DTONcMagazineActive);
                        if (err.IsError()) ThreadsSupportFunctions.ManageLibraryError(err);

                        // Published whether or not the read above failed; the assisted tooling
                        // result below is handled the same way.
                        MessageServices.Current.Publish("UPDATE_NC_MAGAZINE_STATUS", null, DTONcMagazineActive);

                        // This second read runs even when the magazine read failed, and each error
                        // is reported on its own.
                        err = ncToolTableAdapter.ReadAssistedToolingProcedure(out DTOAssistedToolingEndValueModel DTOAssistedToolingEnd);
                        if (err.IsError()) ThreadsSupportFunctions.ManageLibraryError(err);
                        MessageServices.Current.Publish("ASSISTED_TOOLING_DATA", null, DTOAssistedToolingEnd);
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }
                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(500, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncToolTableAdapter.Dispose();
            }
        }

        /// <summary>
        /// Refreshes the part program queue and then reads the selected process's queue through an
        /// NcFileAdapter on a 500 ms base period.
        /// </summary>
        public static void ReadPartProgramQueueData()
        {
            NcFileAdapter ncAdapter = new NcFileAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        // UpdateQueue runs before the queue is read in every cycle. Its failure is
                        // reported but does not skip the read.
                        err = ncAdapter.UpdateQueue();
                        if (err.IsError())
                        {
                            ThreadsSupportFunctions.ManageLibraryError(err);
                        }
                        err = ncAdapter.GetSelectedProcessQueue(out List<DTOQueueModel> DTOQueue);
                        if (err.IsError())
                        {
                            ThreadsSupportFunctions.ManageLibraryError(err);
                        }
                        // Published on every connected cycle, even when either call above reported
                        // an error.
                        MessageServices.Current.Publish("SEND_QUEUE_DATA", null, DTOQueue);

                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(500, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
        }

        /// <summary>
        /// Reads all configured SCADA schemas from the NC on a 500 ms base period and publishes the
        /// resulting list on "SEND_SCADA_DATA".
        /// </summary>
        public static void ReadScadaData()
        {
            NcAdapter ncAdapter = new NcAdapter();
            Stopwatch timer = new Stopwatch();
            try
            {
                var err = ncAdapter.Connect();
                if (err.errorCode != CMS_ERROR_VALUES.ERR_CODE_NONE) ThreadsSupportFunctions.ManageLibraryError(err);

                while (true)
                {
                    timer.Restart();
                    if (ncAdapter.numericalControl.NC_IsConnected())
                    {
                        // The list is rebuilt from ServerConfig on every cycle, production schemas
                        // first and subscribed ones after. Concat keeps duplicates, so a schema in
                        // both lists appears twice. Example: 3 production and 2 subscribed schemas
                        // give a list of 5.
                        var scadaSchemas = ServerConfig.ProductionScadaSchema
                            .Concat(ServerConfig.SubscribedScada)
                            .ToList();

                        err = ncAdapter.ReadScadasData(scadaSchemas, out List<DTOScadaModel> scadas);
                        if (err.IsError()) ThreadsSupportFunctions.ManageLibraryError(err);
                        // As in the tool loops, this publish does not depend on the read
                        // succeeding.
                        MessageServices.Current.Publish("SEND_SCADA_DATA", null, scadas);
                    }
                    else
                    {
                        ThreadsSupportFunctions.RestoreConnection();
                    }

                    timer.Stop();
                    ThreadsSupportFunctions.UpdateStat(MethodBase.GetCurrentMethod().Name, timer.ElapsedMilliseconds);
                    Thread.Sleep(ThreadsSupportFunctions.CalcSleepTime(500, (int)timer.ElapsedMilliseconds));
                }
            }
            catch (ThreadAbortException)
            {
                ncAdapter.Dispose();
            }
        }
    }
}
