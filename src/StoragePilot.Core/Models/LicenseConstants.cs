/*
 * Fixed values for license tokens: prefix, format version, product id and pro edition name.
 */
namespace StoragePilot.Core.Models
{
    public static class LicenseTokenConstants
    {
        public const string TokenPrefix = "SP2";
        public const int CurrentVersion = 1;
        public const string ProductId = "storagepilot";
        public const string ProEdition = "pro";
    }
}
