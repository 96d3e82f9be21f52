/*
 * Plain holder of six public strings: start, end, title, subject, background color and record id.
 */
namespace SaaS.WebUI.handlers
{
    public class CalendarUIActionDynamicItem
    {
        public string    StartDate;
        public string    EndDate;
        public string    Title;
        public string    Subject;
        public string    BackgroundColor;
        public string    RecId;
    }
}
