/*
 * Plain serializable carriers for module and right details;
 * ModuleSecurityDefinition.GetModuleSecurityInfoItem fills the module item with one right item per
 * right field.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.Security.AccessRights
{
    [Serializable]
    public class ModuleSecurityInfoItem
    {
        public string Name;
        public string Alias;
        public string Description;
        public List<ModuleRightInfoItem> Rights;
    }

    [Serializable]
    public class ModuleRightInfoItem
    {
        public string Name;
        public string Alias;
        public string Description;
        public int Value;
        public string Type;
    }
}
