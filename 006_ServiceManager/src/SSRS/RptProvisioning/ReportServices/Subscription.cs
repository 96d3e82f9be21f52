/*
 * One subscription as ListSubscriptions returns it: its id, owner, paths, report, delivery
 * settings, description, status and ActiveState flags. It also holds when it last ran with a
 * Specified flag, who changed it and when, its event type, and whether it is data-driven.
 */
using System;

namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class Subscription
    {
        public string SubscriptionID { get; set; }

        public string Owner { get; set; }

        public string Path { get; set; }

        public string VirtualPath { get; set; }

        public string Report { get; set; }

        public ExtensionSettings DeliverySettings { get; set; }

        public string Description { get; set; }

        public string Status { get; set; }

        public ActiveState Active { get; set; }

        public DateTime LastExecuted { get; set; }

        public bool LastExecutedSpecified { get; set; }

        public string ModifiedBy { get; set; }

        public DateTime ModifiedDate { get; set; }

        public string EventType { get; set; }

        public bool IsDataDriven { get; set; }
    }
}
