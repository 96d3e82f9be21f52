using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace SaaS.WebUI.ObjectWorkspace
{

    public class GanttTask
    {
        public string Id;
        public string Name;
        public string StartDate;
        public string EndDate;
        public decimal PercentDone;
        public string ParentId;
        public bool IsLeaf = true;
        public string RightLabel;
        public string Duration;
        public string Image;
        public bool IsMilestone;
        public string MilestoneRecId;
        public string ParentObjectTypeRef;

        /// <summary>
        /// <remarks>field is used in front end only</remarks>
        /// <remarks>In GanttController it is initialized with false</remarks>
        /// </summary>
        public bool IsPercentCompleteNull;

        /// <summary>
        /// <remarks>field is used in front end only</remarks>
        /// <remarks>In GanttController it is initialized with false</remarks>
        /// </summary>
        public bool IsStartDateNull;

        /// <summary>
        /// <remarks>field is used in front end only</remarks>
        /// <remarks>In GanttController it is initialized with false</remarks>
        /// </summary>
        public bool IsEndDateNull;


        /// <summary>
        /// empty constructor is used for serialization
        /// </summary>
        public GanttTask() { }
    }
}
