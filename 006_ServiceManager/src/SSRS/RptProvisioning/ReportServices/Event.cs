
/*
 * Event type name, in the form ListEvents returns for subscriptions.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class Event
    {
        public string Type { get; set; }
    }
}
