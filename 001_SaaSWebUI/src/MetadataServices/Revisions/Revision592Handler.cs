/*
 * Form handler for revision 592 that passes form inserts and updates to Revision592Helper,
 * supplying the control condition XPath for updates. The expression lists the helper returns are
 * not used here.
 */
using MetaDataDefinition.Revisions.R1;
using System.Xml.Linq;
using DataLayer;

namespace SaaS.WebUI.MetadataServices.Revisions
{
    public class Revision592Handler : MetadataRevisionHandlerBase<FormMetaData>
    {
		public Revision592Handler() : base(592)
        {
        }

        protected override void HandleInsert(XElement xml, FormMetaData instance, ISessionContext sessionContext)
        {
	        Revision592Helper.ProcessInsert(xml, instance, sessionContext);
        }

        protected override void HandleUpdate(XElement xml, FormMetaData oldInstance, FormMetaData patchedInstance, ISessionContext sessionContext)
		{
			Revision592Helper.ProcessUpdate(xml, Revision592Helper.FormLinkControlWithConditionXPath, oldInstance, patchedInstance, sessionContext);
		}
	}
}
