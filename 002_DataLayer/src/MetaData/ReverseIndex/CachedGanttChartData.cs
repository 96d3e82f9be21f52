/*
 * Row type whose RecId and GanttChartName properties ObjectMap fills from the gantt chart
 * definition table.
 */
namespace DataLayer.MetaData.ReverseIndex
{
    public class CachedGanttChartData
    {
        public static readonly CachedDataObjectMap ObjectMap = new CachedDataObjectMap("Bradalin_def_ganttchart");

        public string RecId { get; set; }
        public string GanttChartName { get; set; }
    }
}
