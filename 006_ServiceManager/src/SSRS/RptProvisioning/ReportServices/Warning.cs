
/*
 * One warning returned by CreateReport and passed back by PublishReport, with its code, severity,
 * the object concerned and the message.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class Warning
    {
        public string Code { get; set; }

        public string Severity { get; set; }

        public string ObjectName { get; set; }

        public string ObjectType { get; set; }

        public string Message { get; set; }
    }
}
