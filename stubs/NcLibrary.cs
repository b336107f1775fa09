// Stand-in for the NC vendor library (CMS_CORE_Library and TALDAREN_CORE_Library). The controller
// is simulated by a JSON file, the memory file, whose top-level keys are the NC variables.
using CMS_CORE_Library.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using static CMS_CORE_Library.Models.Constants;

namespace CMS_CORE_Library
{
    public class NumericalControl
    {
        // One channel to the controller per process, as the vendor library holds it.
        private static bool channelOpen;
        private static readonly object memoryLock = new object();
        private readonly string address;

        public NumericalControl(string address)
        {
            this.address = address;
        }

        public CmsError NC_Connect()
        {
            channelOpen = File.Exists(address);
            return channelOpen ? TALDAREN_CORE_Library.Models.DataStructures.NO_ERROR
                : new CmsError(CMS_ERROR_VALUES.ERR_CODE_NOT_CONNECTED, $"no NC at {address}");
        }

        public CmsError NC_Disconnect()
        {
            channelOpen = false;
            return TALDAREN_CORE_Library.Models.DataStructures.NO_ERROR;
        }

        // The channel is lost once the controller (its memory file) is gone.
        public bool NC_IsConnected()
        {
            return channelOpen = channelOpen && File.Exists(address);
        }

        public CmsError NC_GetAvailableLanguages(out ICollection<CultureInfo> languages)
        {
            languages = new List<CultureInfo>();
            var error = Read("Languages", out List<string> isoIds);
            if (!error.IsError())
                foreach (var isoId in isoIds) languages.Add(new CultureInfo(isoId));
            return error;
        }

        public CmsError Read<T>(string name, out T value)
        {
            var read = default(T);
            var error = Access(name, memory => read = memory[name].ToObject<T>());
            value = read;
            return error;
        }

        public CmsError Write(string name, object value)
        {
            return Access(name, memory =>
            {
                memory[name] = JToken.FromObject(value);
                // A thread abort waits for a finally block, so the file is never left half-written.
                try { } finally { File.WriteAllText(address, memory.ToString()); }
            });
        }

        private CmsError Access(string name, Action<JObject> access)
        {
            try
            {
                lock (memoryLock)
                {
                    var memory = JObject.Parse(File.ReadAllText(address));
                    if (memory[name] == null)
                        return new CmsError(CMS_ERROR_VALUES.ERR_CODE_NOT_FOUND, $"no NC variable {name}");
                    access(memory);
                }
                return TALDAREN_CORE_Library.Models.DataStructures.NO_ERROR;
            }
            catch (Exception ex)
            {
                return new CmsError(CMS_ERROR_VALUES.ERR_CODE_READ_WRITE, $"{name}: {ex.Message}");
            }
        }
    }
}

namespace CMS_CORE_Library.Models
{
    public class CmsError
    {
        public Constants.CMS_ERROR_VALUES errorCode;
        public string message;

        public CmsError(Constants.CMS_ERROR_VALUES errorCode, string message)
        {
            this.errorCode = errorCode;
            this.message = message;
        }

        public bool IsError()
        {
            return errorCode != Constants.CMS_ERROR_VALUES.ERR_CODE_NONE;
        }
    }

    public static class Constants
    {
        public enum CMS_ERROR_VALUES { ERR_CODE_NONE, ERR_CODE_NOT_CONNECTED, ERR_CODE_NOT_FOUND, ERR_CODE_READ_WRITE, ERR_CODE_PLC_NOT_RUNNING }
    }
}

namespace CMS_CORE_Library.Models.DataStructures
{
    public class M154DataModel
    {
        public int Process { get; set; }
        public List<string> Parameters { get; set; }
    }
}

namespace TALDAREN_CORE_Library.Models
{
    public static class DataStructures
    {
        public static readonly CmsError NO_ERROR = new CmsError(Constants.CMS_ERROR_VALUES.ERR_CODE_NONE, "");
        public static readonly CmsError PLC_NOT_RUNNING_ERROR = new CmsError(Constants.CMS_ERROR_VALUES.ERR_CODE_PLC_NOT_RUNNING, "PLC not running");
    }
}
