/*
 * Web method that returns the time zone records from a TimeZonesHelper, built over a
 * TimeZoneHelper, as a list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Services;
using HEAT.Data.DataTypes;
using SaaS.WebUI.TimeZones;
using static HEAT.Form.FormServiceController;

namespace SaaS.WebUI.Services
{
   public partial class FormService
   {
      [WebMethod(Description = "")]
      public List<TimezoneRecord> GetTimezoneData()
      {
         return new TimeZonesHelper(new TimeZoneHelper()).GetTimeZoneRecords().ToList();
      }
   }
}
