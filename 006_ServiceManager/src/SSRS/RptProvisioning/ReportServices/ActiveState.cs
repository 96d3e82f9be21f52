
/*
 * Subscription state as GetSubscriptionProperties and Subscription.Active carry it. It has five
 * flags, and each is paired with a Specified flag that, by the .NET XML-serialization convention,
 * tells whether its value was supplied.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class ActiveState
    {
        public bool DeliveryExtensionRemoved { get; set; }

        public bool DeliveryExtensionRemovedSpecified { get; set; }

        public bool SharedDataSourceRemoved { get; set; }

        public bool SharedDataSourceRemovedSpecified { get; set; }

        public bool MissingParameterValue { get; set; }

        public bool MissingParameterValueSpecified { get; set; }

        public bool InvalidParameterValue { get; set; }

        public bool InvalidParameterValueSpecified { get; set; }

        public bool UnknownReportParameter { get; set; }

        public bool UnknownReportParameterSpecified { get; set; }
    }
}
