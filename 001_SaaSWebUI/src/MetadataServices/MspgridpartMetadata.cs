/*
 * Adds no members to GridpartMetadata and passes every constructor argument through unchanged, so
 * it differs from its base only as a separate type.
 */
using System;
using DataLayer;
using DataLayer.Backups;
using MetaDataDefinition.Attributes;
using Newtonsoft.Json;
using SaaS.IMWeb.Server.MetadataServices;
using SaaS.StandardizedMetadata;
using SaaS.Utilities;
using SaaS.WebUI.AdminUI.Wizard;
using SaaS.WebUI.Collection;
using SaaS.WebUI.Common.HtmlHelpers;
using SaaS.WebUI.Dashboard;
using SaaS.WebUI.GridProvider;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.Models;
using SaaS.WebUI.RSTools;
using SaaS.WebUI.Search;
using SaaS.WebUI.Views;

namespace SaaS.WebUI.MetadataServices
{
	/// <summary>
	/// Class to define and get extra properties fo DashboartPart.
	/// </summary>
	[Serializable()]
	public class MspGridpartMetadata : GridpartMetadata
	{
		public MspGridpartMetadata()
		{
		}
		
		/// <summary>
		/// Forwards all thirteen arguments in the same order to the base constructor.
		/// </summary>
		public MspGridpartMetadata(string id, string objectId, string name, string description, string gridpartId, string searchId, string searchName, string gridDef, bool? openInParentObject, DateTime lastModified, string createdBy, string lastModBy, string config) 
			: base(id,objectId,name,description,gridpartId,searchId,searchName,gridDef,openInParentObject,lastModified, createdBy, lastModBy, config)
		{
		}
	}

}
