/*
 * Switches for which service request details appear, such as number, name, dates, notes,
 * attachments, tasks and status.
 */
namespace HEAT.MyItems.Models
{
    public class ServiceRequestView
    {
        public bool requestNumber;
        public bool requestName;
        public bool description;
        public bool urgency;
        public bool orderDate;
        public bool dueDate;
        public bool estimatedDelivery;
        public bool hideUnusedParams;
        /// <summary>
        /// The only non-bool member, and it is zero when unset.
        /// </summary>
        public int requestOfferingProcess;
        public bool showNotes;
        public bool showAttachments;
        public bool showTasks;
        public bool status;
        public bool setDefaultTab;
    }
}
