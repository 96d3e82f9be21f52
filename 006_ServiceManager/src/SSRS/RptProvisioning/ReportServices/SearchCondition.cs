
/*
 * Name-and-value term for FindItems, matched by Contains or Equals.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class SearchCondition : Property
    {
        public ConditionEnum Condition { get; set; }

        public bool ConditionSpecified { get; set; }
    }
}
