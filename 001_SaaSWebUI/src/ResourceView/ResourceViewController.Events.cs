using System;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.ResourceView
{
    public partial class ResourceViewController
    {
        public static string getEventList(string mainFormObjectId, ISessionContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            throw new NotImplementedException();
        }

        public static string getCIResource(string mainFormObjectId, ISessionContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            throw new NotImplementedException();
        }

        private static void getScheduleList(ISessionContext context, EventSchedule schedule, List<EventSchedule> schedules, string recurrenceType, string objectType)
        {
            if (schedule == null)
                throw new ArgumentNullException(nameof(schedule));
            throw new NotImplementedException();
        }
    }
}
