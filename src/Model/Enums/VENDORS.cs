/*
 * Vendor names; the tests set NcConfig.NcVendor to the string SIEMENS.
 */
namespace Step.Model.Enums
{
    public enum VENDORS { SIEMENS }
}
