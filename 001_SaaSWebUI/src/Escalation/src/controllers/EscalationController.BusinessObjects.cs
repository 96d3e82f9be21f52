/*
 * Looks up a business object's table ref by its designer name. GetBusinessObjects(false) maps
 * table refs to names; GetBusinessObjectsByName inverts it ignoring case, keeping the first table
 * when two share a name, and GetTableRefByDesignerName throws ArgumentException for an empty or
 * unknown name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.WebUI.Escalation.src.controllers
{
    public partial class EscalationController
    {
        public Dictionary<string, string> GetBusinessObjects()
        {
            return GetBusinessObjects(false);
        }

        /// <summary>
        /// Business objects keyed by their designer name (the name escalation schedules store as ObjectType).
        /// </summary>
        private Dictionary<string, string> GetBusinessObjectsByName()
        {
            var businessObjects = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var businessObject in GetBusinessObjects(false))
            {
                if (!businessObjects.ContainsKey(businessObject.Value))
                {
                    businessObjects.Add(businessObject.Value, businessObject.Key);
                }
            }
            return businessObjects;
        }

        private string GetTableRefByDesignerName(string designerName)
        {
            string tableRef;
            // The inverted map is rebuilt on every lookup.
            if (!string.IsNullOrEmpty(designerName) && GetBusinessObjectsByName().TryGetValue(designerName, out tableRef))
            {
                return tableRef;
            }
            throw new ArgumentException(string.Format("Object {0} doesn't exist.", designerName));
        }
    }
}
