using CMS_CORE_Library.Models;
using Step.Model.DTOModels.ToolModels;
using System.Collections.Generic;

namespace Step.NC
{
    /// <summary>
    /// The tool table and the magazines. The adapter keeps the tools of its previous read, so that
    /// only changes are handed on.
    /// </summary>
    public class NcToolTableAdapter : NcAdapter
    {
        private class Tool
        {
            public int Id { get; set; }
            public byte Status { get; set; }
            public uint Life { get; set; }
        }

        private readonly Dictionary<int, byte> lastStatus = new Dictionary<int, byte>();
        private readonly Dictionary<int, uint> lastLives = new Dictionary<int, uint>();

        /// <summary>
        /// Gives the status of each tool whose status changed since the previous read, and the life
        /// of each tool whose life changed; on the first read, every tool.
        /// </summary>
        public CmsError GetUpdatedToolsData(out Dictionary<int, byte> updatedToolStatus, out Dictionary<int, uint> updatedToolLives)
        {
            updatedToolStatus = new Dictionary<int, byte>();
            updatedToolLives = new Dictionary<int, uint>();
            var error = numericalControl.Read("Tools", out List<Tool> tools);
            if (error.IsError()) return error;
            foreach (var tool in tools)
            {
                if (!lastStatus.TryGetValue(tool.Id, out var status) || status != tool.Status)
                    updatedToolStatus[tool.Id] = lastStatus[tool.Id] = tool.Status;
                if (!lastLives.TryGetValue(tool.Id, out var life) || life != tool.Life)
                    updatedToolLives[tool.Id] = lastLives[tool.Id] = tool.Life;
            }
            return error;
        }

        public CmsError GetNcMagazineStatus(out Dictionary<int, bool> magazinesActive)
        {
            return numericalControl.Read("Magazines", out magazinesActive);
        }

        public CmsError ReadAssistedToolingProcedure(out DTOAssistedToolingEndValueModel assistedToolingEnd)
        {
            return numericalControl.Read("AssistedToolingEnd", out assistedToolingEnd);
        }
    }
}
