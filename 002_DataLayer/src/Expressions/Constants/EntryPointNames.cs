/*
 * String constants naming entry points, in two groups set apart by the prefixes ADM_ and SR_. Each
 * value is spelled exactly like its constant name. Any comparison sees the value, not the name, so
 * renaming a constant without changing its value leaves matching text unchanged.
 */
namespace DataLayer.Expressions.Constants
{
    public static class EntryPointNames
    {
        /// <summary>
        /// ADM_ group, with four constants.
        /// </summary>
        public const string ADM_EntryPointFromGlobalAddressBook = "ADM_EntryPointFromGlobalAddressBook";
        public const string ADM_EntryPointFromLdapQuery = "ADM_EntryPointFromLdapQuery";
        public const string ADM_EntryPointImport = "ADM_EntryPointImport";
        public const string ADM_EntryPointManual = "ADM_EntryPointManual";
        /// <summary>
        /// SR_ group, listed in alphabetical order by constant name.
        /// </summary>
        public const string SR_EntryPointFromCall = "SR_EntryPointFromCall";
        public const string SR_EntryPointFromChatBot = "SR_EntryPointFromChatBot";
        public const string SR_EntryPointFromEmail = "SR_EntryPointFromEmail";
        public const string SR_EntryPointFromFax = "SR_EntryPointFromFax";
        public const string SR_EntryPointFromLng = "SR_EntryPointFromLng";
        public const string SR_EntryPointFromMsTeamsRequest = "SR_EntryPointFromMsTeamsRequest";
        public const string SR_EntryPointFromRemedyImport = "SR_EntryPointFromRemedyImport";
        public const string SR_EntryPointFromSlm = "SR_EntryPointFromSlm";
        public const string SR_EntryPointFromSmsAuto = "SR_EntryPointFromSmsAuto";
        public const string SR_EntryPointFromSmsSelf = "SR_EntryPointFromSmsSelf";
        public const string SR_EntryPointFromTmsLove = "SR_EntryPointFromTmsLove";
        public const string SR_EntryPointFromVivaRequest = "SR_EntryPointFromVivaRequest";
        public const string SR_EntryPointFromVoicemail = "SR_EntryPointFromVoicemail";
        public const string SR_EntryPointFromWeb = "SR_EntryPointFromWeb";
        public const string SR_EntryPointFromZih = "SR_EntryPointFromZih";
    }
}
