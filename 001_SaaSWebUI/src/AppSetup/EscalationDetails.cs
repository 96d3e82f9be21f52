/*
 * Carries one escalation schedule row between the UI and EscalationScheduleReaderWriter. It holds
 * the matching field and value, the hours-of-operation id, three warning levels (on flag,
 * percentage, action id and name) and the breach action. It also keeps the active flag twice, as
 * edited and as loaded.
 */
namespace SaaS.WebUI.AppSetup
{
    public class EscalationDetails
    {
        public string RecId { get; set; }
        public string FullName { get; set; }
        public string Name { get; set; }
        public string ObjectType { get; set; }
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
        public string HOPId { get; set; }
        public int TotalTime { get; set; }
        public string BreachDateTimeFieldName { get; set; }
        public bool InheritLevels { get; set; }
        public bool InheritBreach { get; set; }
        public bool L1On { get; set; }
        public bool L2On { get; set; }
        public bool L3On { get; set; }
        public short? L1Percentage { get; set; }
        public short? L2Percentage { get; set; }
        public short? L3Percentage { get; set; }
        public string L1ActionId { get; set; }
        public string L1ActionName { get; set; }
        public string L2ActionId { get; set; }
        public string L2ActionName { get; set; }
        public string L3ActionId { get; set; }
        public string L3ActionName { get; set; }
        public string BreachActionId { get; set; }
        public string BreachActionName { get; set; }
        /// <summary>
        /// Holds IsActive as it was when the row was loaded, so a later edit can be detected.
        /// </summary>
        public bool OriginalIsActive { get; set; }
        public bool IsActive { get; set; }
        public string ParentEscScheduleLink { get; set; }
        public string EscSettingName { get; set; }
        public string EscSettingRecId { get; set; }
        public bool IsDefaultEntry { get; set; }

        /// <summary>
        /// Example: loaded with OriginalIsActive true, then IsActive set to false, gives true.
        /// HandleDefaultIsActiveChanged only propagates the flag when this is true.
        /// </summary>
        public bool IsActiveChanged { get { return !IsActive.Equals(OriginalIsActive); } }
    }
}
