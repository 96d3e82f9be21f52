/*
 * Holds one API key's record: the owning user and role ids with their display names, attached
 * computers, session, description and tags.
 */
namespace DataLayer.Security.APIKeys
{
    using System.Collections.Generic;

    public class APIKeyData
    {
        /// <summary>
        /// Each new instance draws its own id at construction, and Activated starts true.
        /// </summary>
        public string RecId = ODB.NewGuid();
        public bool Activated = true;
        public List<ComputerData> Computers = new List<ComputerData>();
        public string Description;
        public string UserRecId;
        public string UserDisplayName;
        public string RoleRecId;
        public string RoleDisplayName;
        public string InternalCodeTag;
        public string GroupName;

        public SessionInfo SessionInfo;

        public APIKeyData()
        {
        }
    }
}
