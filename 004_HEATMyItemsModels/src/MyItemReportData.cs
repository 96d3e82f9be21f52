/*
 * Serializable data holder for a My Items report, with manager and viewer flags and their links,
 * three string dictionaries and a view name; it has no behaviour.
 */
using System;
using System.Collections.Generic;

namespace HEAT.MyItems.Models
{
    [Serializable]
    public class MyItemReportData
    {
        public bool Manager;
        public string ManagerLink;
        public bool Viewer;
        public string ViewerLink;
        public Dictionary<string, string> Parts1;
        public Dictionary<string, string> Parts2;
        public Dictionary<string, string> Parts3;
        public string ViewName;
    }
}
