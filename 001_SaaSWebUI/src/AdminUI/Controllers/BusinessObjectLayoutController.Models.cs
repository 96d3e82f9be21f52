/*
 * Declares data shapes used by the layout and business object screens: a layout summary, list rows
 * with their views, a generic mutable pair, a named flag with its display name, a field's
 * initialization expressions, and a validation message tied to an object type and subtype.
 */
using System;
using System.Collections.Generic;


namespace SaaS.WebUI.AdminUI.Controllers
{

    public partial class BusinessObjectLayout
    {
        public string Name { get; set; }
        public string TableRef { get; set; }
        public string DefaultViewName { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? lastModDateTime { get; set; }
        public bool? IsFrsOwned { get; set; }
    }

    public class LayoutView
    {
        public string Name;
        public string ViewType;
        public bool IsDefault;
        public string hash;
    }
    public class BusinessObjectLayoutListItem
    {
        public string Name;
        public string Revision;
        public string Roles;
        public bool IsFrsOwned;
        public bool IsUsed;
        public string AuditInfo;
        public string ModifiedBy;
        public DateTime ModifiedDate;
        /// <summary>
        /// Starts as an empty list, so every list item has a Views collection even before any views
        /// are added.
        /// </summary>
        public List<LayoutView> Views = new List<LayoutView>();
    }

    internal class Pair<firstT, secondT>
    {
        public firstT first;
        public secondT second;

        public Pair() { }
        
        /// <summary>
        /// Copies both fields from another pair. Reference-type values end up shared between the
        /// two pairs.
        /// </summary>
        public Pair(Pair<firstT, secondT> o)
        {
            first = o.first;
            second = o.second;
        }

        public Pair(firstT f, secondT s)
        {
            first = f;
            second = s;
        }

    }

    internal class ValueDesc
    {
        public string property; // property of descriptor
        public string displayName; // display name of the property
        public bool value;

        public ValueDesc(string pr, string disp, bool bValue) 
        { 
            property=pr; 
            displayName=disp;
            value=bValue;
        }
    }

    internal class FieldMDInit
    {
        public string FieldName;
        public string DefaultValues;
        public string ReadOnlyExpressions;
        public string RequiredExpressions;
        public string BeforeSaveValues;
    }

    public class ValidationResult
    {
        public ValidationResultObjectType ObjectType { get; set; }

        public ValidationResultObjectType ObjectSubType { get; set; }

        public string ObjectName { get; set; }

        public string ErrorMessage { get; set; }
    }
}
