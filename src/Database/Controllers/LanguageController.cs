using Step.Config;
using Step.Model;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Step.Database.Controllers
{
    public static class LanguageController
    {
        /// <summary>
        /// One language per subfolder of the languages folder, named by its ISO code; null when the
        /// folder is missing.
        /// </summary>
        public static List<LanguageModel> GetLanguageListFromDirectory()
        {
            if (!Directory.Exists(ServerStartupConfig.LanguagesFolderPath)) return null;
            return Directory.GetDirectories(ServerStartupConfig.LanguagesFolderPath)
                .Select(folder => new LanguageModel { IsoId = Path.GetFileName(folder) })
                .ToList();
        }
    }
}
