/*
 * The two report modes, Run and Print.
 */
namespace SaaS.WebUI.Report
{
    public enum ReportType
    {
        Run,
        Print
    }
}
