/*
 * Extends NcAdapter with reads of the active program and the part program queue, and trims
 * finished entries from the queue on the NC.
 */
using CMS_CORE_Library.Models;
using Step.Model.DTOModels;
using System.Collections.Generic;
using System.Linq;

namespace Step.NC
{
    /// <summary>
    /// The active program and the part program queue.
    /// </summary>
    public class NcFileAdapter : NcAdapter
    {
        public CmsError GetActiveProgramInfo(out DTOActiveProgramDataModel programInfo)
        {
            return numericalControl.Read("ActiveProgram", out programInfo);
        }

        /// <summary>
        /// Removes from the NC queue the entries whose repetitions are all done.
        /// </summary>
        public CmsError UpdateQueue()
        {
            var error = numericalControl.Read("Queue", out List<DTOQueueModel> queue);
            if (error.IsError()) return error;
            var pending = queue.Where(entry => entry.Done < entry.Repetitions).ToList();
            // Writes only when an entry was dropped: an entry at Done 3 of Repetitions 3 goes,
            // while one at 2 of 3 stays.
            return pending.Count == queue.Count ? error : numericalControl.Write("Queue", pending);
        }

        public CmsError GetSelectedProcessQueue(out List<DTOQueueModel> queue)
        {
            var error = FirstError(numericalControl.Read("SelectedProcess", out int selectedProcess), numericalControl.Read("Queue", out List<DTOQueueModel> entries));
            // Null when the Queue read left no list; otherwise only the entries of the selected
            // process.
            queue = entries?.Where(entry => entry.Process == selectedProcess).ToList();
            return error;
        }
    }
}
