/*
 * Shared NC settings: the controller's vendor and address, and two lists of SCADA schemas, each a
 * name with its variables; Program.Load fills them from the ServerConfig section.
 */
using Step.Model.DTOModels.Scada;
using System.Collections.Generic;

namespace Step.Config
{
    public static class ServerConfig
    {
        public static NcConfigModel NcConfig { get; set; } = new NcConfigModel();
        public static List<ScadaSchemaModel> ProductionScadaSchema { get; set; } = new List<ScadaSchemaModel>();
        public static List<ScadaSchemaModel> SubscribedScada { get; set; } = new List<ScadaSchemaModel>();
    }

    public class NcConfigModel
    {
        public string NcVendor { get; set; }
        public string Address { get; set; }
    }
}
