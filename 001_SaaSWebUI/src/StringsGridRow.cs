using System;
using System.Collections.Generic;

namespace SaaS.WebUI
{
    public class StringsGridRow
    {
        /// <summary>
        /// This enum is used to determine which translation status filters to show in the UI
        /// </summary>
        public enum translationStatus
        {

            Published = 0, // there is no English translation and no overwritten translation
            Draft = 1 // there exists an overwritten translation but no English translation

            // Important: If providing any additional translationStatus enumerations, they need to be added to:
            //      DV and Oracle's GetLanguageStrings stored procedures [AttributeName]='Has English used for translation'
            //      Tool Tip Help for transStatusDropdown

        }

        public string id;
        public bool isNew;
        public string from;
        public string to;
        public string targetName;
        public string objectType;
        public string propertyName;
        public string propertyDisplayName;
        public string english;
        public string createdBy;
        public DateTime createdDateTime;
        public string modifiedBy;
        public DateTime modifiedDateTime;
        public List<string> suggestions;
        public bool isSuggested;
    }

    public class ExportSinceModel
    {
        public string user;
        public string loginID;
        public string datetype;
        public string fdate;
        public string tdate;
    }

    public class PickListString
    {
        public string id;
        public string From;
        public string To;
        public string ObjectType;
        public string ObjectName;
        public string PropertyName;
        public string PropertyDisplayName;
        public string English;
        public string CreatedBy;
        public DateTime CreatedDateTime;
        public string ModifiedBy;
        public DateTime ModifiedDateTime;

        /// <summary>
        /// Class member to transform the model type to related StringsGrid view
        /// </summary>
        public StringsGridRow ToStringsGridRow
        {
            get
            {
                return new StringsGridRow()
                {
                    id = this.id,
                    objectType = this.ObjectType,
                    targetName = this.ObjectName,
                    propertyName = this.PropertyName,
                    propertyDisplayName = this.PropertyDisplayName,
                    english = this.English,
                    from = this.From,
                    to = this.To,
                    createdBy = this.CreatedBy,
                    createdDateTime = this.CreatedDateTime,
                    modifiedBy = this.ModifiedBy,
                    modifiedDateTime = this.ModifiedDateTime
                };
            }
        }
    }
}
