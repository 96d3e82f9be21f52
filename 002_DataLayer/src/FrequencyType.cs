/*
 * Schedule intervals with fixed values, Hourly 0 through Yearly 4.
 */
namespace DataLayer
{
    /// <summary>
    /// Schedule frequency
    /// </summary>
    public enum FrequencyType
    {
        Hourly = 0,
        Daily = 1,
        Weekly = 2,
        Monthly = 3,
        Yearly = 4,
    }
}
