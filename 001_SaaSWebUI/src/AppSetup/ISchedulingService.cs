/*
 * Fetches validation list data for a schedule entry type and saves schedule entries.
 */
using DataLayer;
using SaaS.Shared;

namespace SaaS.WebUI.AppSetup
{
    public interface ISchedulingService
    {
        SerializableDictionary<string, ValidationListClientDataContainer> GetValidationData(string scheduleEntryType);

        ScheduleEntryResult Save(ScheduleEntry data);
    }
}
