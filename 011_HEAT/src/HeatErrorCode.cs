/*
 * Error codes whose values match the digits in their names, e.g. Error0135 is 135.
 */
namespace HEAT
{
    public enum HeatErrorCode
    {
        Error0135 = 135
    }
}
