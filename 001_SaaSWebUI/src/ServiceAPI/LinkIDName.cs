/*
 * Holds a link's ID and display name, one per link row that GetPossibleRelationshipNamesImpl
 * returns.
 */
namespace SaaS.WebUI.ServiceAPI
{
    public class LinkIDName
    {
        public string LinkID;
        public string LinkName;
    }
}
