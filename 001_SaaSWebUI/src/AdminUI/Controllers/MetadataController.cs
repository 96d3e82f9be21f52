/*
 * Holds small data shapes and a validation handler used by the metadata admin controller.
 * DefaultValidationHandler turns every validation result it receives into an exception.
 * RelationshipBrief and UIPanel are plain field bags describing a relationship and a UI panel.
 */
using System;
using System.IO.Compression;
using System.Web;
using System.Web.Mvc;

using DataLayer;
using DataLayer.IntegrationLayer;
using DataLayer.MetadataControllers;

using HardCodedTables;

using JsonReadWrite;

using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

using MigrationLib;

using ServiceManager.Logging;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public class DefaultValidationHandler : IValidationHandler
    {
        /// <summary>
        /// Every reported problem becomes an ApplicationException carrying only the message, so the
        /// first validation result ends the operation.
        /// </summary>
        public void Handle(object o, ValidationResultObjectType type, ValidationResultObjectType subType, string name, string message)
        {
            throw new ApplicationException(message);
        }

        public void Handle(object o, ValidationResultObjectType type, string name, string message)
        {
            throw new ApplicationException(message);
        }
    }

    public class RelationshipBrief
    {
        public string relName;
        public string relDesignerName;
        public string relDisplayName;
        public string baseTableRef;
        public string tableRef;
        public string tableDesignerName;
        public string cardinality;
        public bool isRel2;
        public bool isCommonlyUsed;
    }

    public class UIPanel
    {
        public string Name;
        public string DisplayName;
        public string TableRef;
        public string RelationshipTag;
        /// <summary>
        /// Excluded from JSON output, so serialized panels never carry their modification time.
        /// </summary>
        [JsonIgnore]
        public DateTime LastModified;
        public bool IsGrid;
    }
}
