/*
 * One row of the relationship grid, with cardinality as text such as "1:N" and SecondTable holding
 * a table ref or business object name.
 */
namespace SaaS.WebUI.RelationDesigner.src.entities
{
    public class RelationGridEntity
    {
        public string DesignerName { get; set; }

        public string Cardinality { get; set; }

        public string Tag { get; set; }

        public string Key { get; set; }

        public string Direction { get; set; }

        public string SecondTable { get; set; }
    }
}
