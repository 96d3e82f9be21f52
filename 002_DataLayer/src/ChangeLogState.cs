/*
 * Mutable property bag with no logic: a logging flag, operation and object identifiers, old and
 * new XML snapshots of the object, its definition, and a force flag.
 */
using System.Xml.Linq;

namespace DataLayer
{
    public class ChangeLogState
    {
        // flag to say this is to be logged
        public bool ToLog { get; set; }
        public string OpType { get; set; }
        public string ObjectId { get; set; }
        public string ObjectType { get; set; }
        public XElement OldXml { get; set; }
        public XElement NewXml { get; set; }
        public BusinessObjectDefinition Bo { get; set; }
        public string OnBusinessObject { get; set; }

        public bool ForceOp { get; set; }
    }
}
