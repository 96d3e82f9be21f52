/*
 * Carries no data: its only member is an empty constructor.
 */
using System.Xml.Serialization;
using MetaDataDefinition;

namespace SaaS.WebUI.Dashboard.Definition
{
    public class Query
    {
        public Query()
        {
        }
    }
}
