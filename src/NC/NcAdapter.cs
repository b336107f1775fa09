/*
 * Wraps a NumericalControl channel in typed reads and writes of named NC variables. Each method
 * returns the library's CmsError and hands its data back through out parameters. Readers that
 * combine several variables read them all first and report the first failure through FirstError.
 * ManageWatchdog, ManageCandies and WriteM154Ack also write to the NC. Connect opens the channel
 * and Dispose closes it.
 */
using CMS_CORE_Library;
using CMS_CORE_Library.Models;
using CMS_CORE_Library.Models.DataStructures;
using Newtonsoft.Json.Linq;
using Step.Config;
using Step.Model.DTOModels;
using Step.Model.DTOModels.AlarmModels;
using Step.Model.DTOModels.Scada;
using System;
using System.Collections.Generic;
using System.Linq;
using TALDAREN_CORE_Library.Models;

namespace Step.NC
{
    /// <summary>
    /// Reads and writes the NC variables of the controller at ServerConfig.NcConfig.Address. Each
    /// worker thread holds its own adapter, and disposing it closes the NC channel.
    /// </summary>
    public class NcAdapter : IDisposable
    {
        /// <summary>
        /// Built when the adapter is constructed, so ServerConfig.NcConfig.Address must already be
        /// loaded by then; subclasses read and write through this same channel.
        /// </summary>
        public NumericalControl numericalControl = new NumericalControl(ServerConfig.NcConfig.Address);

        public CmsError Connect()
        {
            return numericalControl.NC_Connect();
        }

        public void Dispose()
        {
            numericalControl.NC_Disconnect();
        }

        protected static CmsError FirstError(params CmsError[] errors)
        {
            // Returns the first argument that is an error, in argument order, or NO_ERROR when
            // none is, including a call with no arguments. The callers' reads have all run before
            // this is called, because arguments are evaluated first.
            return errors.FirstOrDefault(error => error.IsError()) ?? DataStructures.NO_ERROR;
        }

        /// <summary>
        /// Toggles the Watchdog bit while the PLC runs; a stopped PLC leaves it as it is.
        /// </summary>
        public CmsError ManageWatchdog()
        {
            // Both reads happen even if the first fails, and a read error is returned before the
            // not-running result.
            var error = FirstError(numericalControl.Read("PlcRunning", out bool plcRunning), numericalControl.Read("Watchdog", out bool watchdog));
            if (error.IsError()) return error;
            if (!plcRunning) return DataStructures.PLC_NOT_RUNNING_ERROR;
            // Writes the inverse of the value just read, so Watchdog true becomes false; the read
            // and the write are separate NC calls.
            return numericalControl.Write("Watchdog", !watchdog);
        }

        public CmsError GetNcAlarms(out DTOAlarmsModel alarms)
        {
            var error = numericalControl.Read("Alarms", out List<DTOAlarmModel> list);
            // The model is built even when the read fails, so callers must check the returned
            // error before trusting Alarms.
            alarms = new DTOAlarmsModel { Alarms = list };
            return error;
        }

        public CmsError GetPowerOnData(out DTOPowerOnDataModel powerOnData)
        {
            return numericalControl.Read("PowerOnData", out powerOnData);
        }

        public CmsError GetProcessesData(out DTOProcessesDataModel processesData)
        {
            var error = FirstError(numericalControl.Read("SelectedProcess", out int selectedProcess), numericalControl.Read("Processes", out List<DTOProcessModel> processes));
            // Filled from both reads even when one of them failed; the returned error tells
            // whether the values hold.
            processesData = new DTOProcessesDataModel { SelectedProcess = selectedProcess, Processes = processes };
            return error;
        }

        public CmsError GetNcSoftKeys(out List<DTONcSoftKeyModel> softKeys)
        {
            return numericalControl.Read("NcSoftKeys", out softKeys);
        }

        public CmsError GetUserSoftKeys(out List<DTOUserSoftKeyModel> softKeys)
        {
            return numericalControl.Read("UserSoftKeys", out softKeys);
        }

        public CmsError GetM155Data(out List<DTOM155InputModel> inputs)
        {
            return numericalControl.Read("M155", out inputs);
        }

        public CmsError GetM156Data(out List<DTOM156InputModel> inputs)
        {
            return numericalControl.Read("M156", out inputs);
        }

        public CmsError GetFunctionsMappedWithNC(out List<DTORuntimeFunctionalityModel> functions)
        {
            return numericalControl.Read("Functions", out functions);
        }

        public CmsError GetExpiredMaintenances(out List<DTOExpiredMaintenanceModel> maintenances)
        {
            return numericalControl.Read("ExpiredMaintenances", out maintenances);
        }

        /// <summary>
        /// Lights the maintenance lamp when any maintenance has expired, and turns it off otherwise.
        /// </summary>
        public CmsError ManageCandies()
        {
            var error = GetExpiredMaintenances(out List<DTOExpiredMaintenanceModel> maintenances);
            // Writes only after a good read: an empty list turns the lamp off and one or more
            // entries turn it on. A read error leaves the lamp as it was.
            return error.IsError() ? error : numericalControl.Write("MaintenanceLight", maintenances.Any());
        }

        public CmsError GetHeadsData(out List<DTOHeadModel> heads)
        {
            return numericalControl.Read("Heads", out heads);
        }

        public CmsError ReadAxisData(out List<DTOAxisNameModel> axes)
        {
            return numericalControl.Read("Axes", out axes);
        }

        public CmsError GetAxesPositionsBySelectedProcess(out DTOAxesModel axesData)
        {
            var error = FirstError(numericalControl.Read("SelectedProcess", out int selectedProcess), numericalControl.Read("Axes", out List<JObject> axes));
            // Keeps only the axes whose Process equals the selected process, keyed by Name; with
            // selectedProcess 1, an X axis in process 2 is dropped. Positions is null when the
            // Axes read left no list, and two axes of the selected process with the same Name make
            // ToDictionary throw.
            axesData = new DTOAxesModel
            {
                Process = selectedProcess,
                Positions = axes?.Where(axis => (int)axis["Process"] == selectedProcess)
                    .ToDictionary(axis => (string)axis["Name"], axis => (double)axis["Position"])
            };
            return error;
        }

        /// <summary>
        /// Reads each variable of each schema; a variable that cannot be read is left out and its
        /// error returned.
        /// </summary>
        public CmsError ReadScadasData(List<ScadaSchemaModel> scadaSchemas, out List<DTOScadaModel> scadas)
        {
            var error = DataStructures.NO_ERROR;
            scadas = new List<DTOScadaModel>();
            foreach (var schema in scadaSchemas)
            {
                var scada = new DTOScadaModel { Name = schema.Name, Values = new Dictionary<string, object>() };
                foreach (var variable in schema.Variables)
                {
                    var readError = numericalControl.Read(variable, out object value);
                    // Keeps the last failing read, so with several failures only the last error is
                    // returned. The schema still gets an entry, holding only the values that were
                    // read.
                    if (readError.IsError()) error = readError;
                    else scada.Values[variable] = value;
                }
                scadas.Add(scada);
            }
            return error;
        }

        /// <summary>
        /// Reads the M154 messages and whether the MTC app must be visible. A failed read leaves an
        /// empty message list.
        /// </summary>
        public CmsError GetM154Data(out List<M154DataModel> m154Data, out bool isAppVisible)
        {
            var error = FirstError(numericalControl.Read("M154", out m154Data), numericalControl.Read("MtcVisible", out isAppVisible));
            // A null list from the M154 read becomes an empty one, so callers can always enumerate
            // it.
            m154Data = m154Data ?? new List<M154DataModel>();
            return error;
        }

        /// <summary>
        /// Acknowledges the M154 messages of a process by removing them from the NC.
        /// </summary>
        public CmsError WriteM154Ack(int process)
        {
            var error = numericalControl.Read("M154", out List<M154DataModel> m154Data);
            // Read, filter, write back: with messages for processes 1, 1 and 2, acknowledging
            // process 1 writes back only the process 2 message. The list is written even when no
            // message matched.
            return error.IsError() ? error : numericalControl.Write("M154", m154Data.Where(m154 => m154.Process != process).ToList());
        }
    }
}
