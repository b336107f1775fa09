/*
 * Reads the NC variable MagazineAction as a magazine number with its action, through the base
 * adapter's numericalControl.
 */
using CMS_CORE_Library.Models;
using Step.Model.DTOModels;

namespace Step.NC
{
    public class SiemensToolTableAdapter : NcAdapter
    {
        public CmsError GetMagazineStatus(out DTOMagazineActionModel magazineAction)
        {
            return numericalControl.Read("MagazineAction", out magazineAction);
        }
    }
}
