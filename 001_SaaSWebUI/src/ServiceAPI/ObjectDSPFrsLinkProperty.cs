/*
 * Plain holder pairing a link type with the names of its record-id, category and parent
 * properties, plus a processed flag.
 */
namespace SaaS.WebUI.ServiceAPI
{
    public class ObjectDSPFrsLinkProperty
    {
        public string Type;        
        public string RecIDPropertyName;
        public string CategoryPropertyName;
        public string ParentPropertyName;
        public bool Processed;

        public ObjectDSPFrsLinkProperty()
        {
        }

        public ObjectDSPFrsLinkProperty(string type)
        {
            this.Type = type;
        }       
    }
}
