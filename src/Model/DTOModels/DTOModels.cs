/*
 * Plain data shapes that the workers publish and that are read from or written to the NC. Json.NET
 * maps their property names to JSON keys in both directions. Renaming a property therefore changes
 * the published JSON and the NC variable layout it must match.
 */
using System.Collections.Generic;

namespace Step.Model.DTOModels
{
    public class DTOPowerOnDataModel
    {
        public long PowerOnTime { get; set; }
        public long WorkTime { get; set; }
    }

    public class DTOProcessesDataModel
    {
        public int SelectedProcess { get; set; }
        public List<DTOProcessModel> Processes { get; set; }
    }

    public class DTOProcessModel
    {
        public int Process { get; set; }
        public string Status { get; set; }
        public string PartProgram { get; set; }
    }

    public class DTONcSoftKeyModel
    {
        public int Id { get; set; }
        public bool Active { get; set; }
    }

    /// <summary>
    /// Adds nothing to DTONcSoftKeyModel; user soft keys serialize with the same Id and Active.
    /// </summary>
    public class DTOUserSoftKeyModel : DTONcSoftKeyModel
    {
    }

    public class DTOM155InputModel
    {
        public int Process { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// No members of its own: it carries the same Process and Message as DTOM155InputModel.
    /// </summary>
    public class DTOM156InputModel : DTOM155InputModel
    {
    }

    public class DTORuntimeFunctionalityModel
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
    }

    public class DTOExpiredMaintenanceModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class DTOHeadModel
    {
        public int Id { get; set; }
        public int Tool { get; set; }
        public double Speed { get; set; }
    }

    public class DTOAxisNameModel
    {
        public int Process { get; set; }
        public string Name { get; set; }
    }

    public class DTOAxesModel
    {
        public int Process { get; set; }
        /// <summary>
        /// Axis name to position, for example X 120.5 and Y -30.25 for process 1 in the tests.
        /// </summary>
        public Dictionary<string, double> Positions { get; set; }
    }

    public class DTOMagazineActionModel
    {
        public int Magazine { get; set; }
        public string Action { get; set; }
    }

    public class DTOActiveProgramDataModel
    {
        public string Name { get; set; }
        public int Line { get; set; }
    }

    public class DTOQueueModel
    {
        public int Process { get; set; }
        public string Program { get; set; }
        public int Repetitions { get; set; }
        /// <summary>
        /// Repetitions completed out of Repetitions; the tests expect 4 of 10 for PANEL.MPF.
        /// </summary>
        public int Done { get; set; }
    }
}

namespace Step.Model.DTOModels.AlarmModels
{
    public class DTOAlarmsModel
    {
        public List<DTOAlarmModel> Alarms { get; set; }
    }

    public class DTOAlarmModel
    {
        public int Process { get; set; }
        public int Code { get; set; }
        public string Text { get; set; }
    }
}

namespace Step.Model.DTOModels.ToolModels
{
    public class DTONewToolDataModel
    {
        /// <summary>
        /// Tool id to status. It holds only the tools whose status changed since the previous read,
        /// or every tool on the first read. The tests see {1:1, 2:2} first, then {2:3} once tool
        /// 2's status moves to 3.
        /// </summary>
        public Dictionary<int, byte> UpdatedStatus { get; set; }
        /// <summary>
        /// Tool id to remaining life, filled the same way: 500 and 120 first, then only tool 1 at
        /// 450.
        /// </summary>
        public Dictionary<int, uint> UpdatedLives { get; set; }
    }

    public class DTOAssistedToolingEndValueModel
    {
        public int Value { get; set; }
    }
}

namespace Step.Model.DTOModels.Scada
{
    public class ScadaSchemaModel
    {
        public string Name { get; set; }
        /// <summary>
        /// The variable names of one schema; ServerConfig holds two lists of these.
        /// </summary>
        public List<string> Variables { get; set; }
    }

    public class DTOScadaModel
    {
        public string Name { get; set; }
        /// <summary>
        /// Variable name to an untyped value, so each keeps its JSON type; the tests expect
        /// PartsDone 4 and SpindleLoad 37.5.
        /// </summary>
        public Dictionary<string, object> Values { get; set; }
    }
}
