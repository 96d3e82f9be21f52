/*
 * Carries the object id, object type, schedule type and DataModel that describe one schedule, all
 * fixed at construction and exposed through read-only properties.
 */
using System;
using System.Diagnostics;
using System.Web;
using DataLayer;

namespace SaaS.WebUI.ScheduleEntry
{
	/// <summary>
	/// Serializable lets the runtime serializers that need this attribute store the object, but
	/// that succeeds only if the DataModel it holds is serializable as well.
	/// </summary>
	[Serializable()]
	public class ScheduleData
	{
        public ScheduleData(string objectId, string objectType, string scheduleType, DataModel data)
	    {
	        this.objectId = objectId;
	        this.objectType = objectType;
	        this.scheduleType = scheduleType;
	        this.data = data;
	    }

        private readonly string objectId;
        public string ObjectId
	    {
	        [DebuggerStepThrough]
	        get { return objectId; }
	    }

        private readonly string objectType;

	    public string ObjectType
	    {
	        [DebuggerStepThrough]
	        get
	        {
	            return objectType;
	        }
	    }

        private readonly string scheduleType;

	    public string ScheduleType
	    {
	        [DebuggerStepThrough]
	        get
	        {
	            return scheduleType;
	        }
	    }

        private readonly DataModel data;

	    public DataModel Data
	    {
	        [DebuggerStepThrough]
	        get
	        {
	            return data;
	        }
	    }
	}
}
