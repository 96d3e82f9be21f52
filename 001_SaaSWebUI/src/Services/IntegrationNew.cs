/*
 * Publishes the inherited ServiceAPI.IntegrationNew operations as a script-callable web service.
 * It also defines plain data-transfer classes for integration connections, mappings, schedules,
 * services and repository items. These classes are public fields with no behaviour or validation,
 * so every value is whatever the producer set, including flags and sizes held as strings.
 */
namespace SaaS.WebUI.Services
{
	using System;
	using System.Collections.Generic;
	using System.Web;
	using System.Web.Services;
	using DataLayer;
	using SaaS.Exceptions;
	using SaaS.WebUI.AdminUI.Controllers;
	using SaaS.WebUI.ServiceAPI;
	using Shared;
	using System.Web.Script.Services;
	using HEAT.Shared.ServiceHelpers;

	/// <summary>
	/// Summary description for Integration
	/// </summary>
	[ScriptService]
	[WebService(Namespace = "SaaS.Services")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[System.ComponentModel.ToolboxItem(false)]
	public class IntegrationNew : ServiceAPI.IntegrationNew
	{
		public IntegrationNew()
		{
		}

		/// <summary>
		/// Only forwards the request context to the base class.
		/// </summary>
		public IntegrationNew(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
		{
		}
	}
	
	/// <summary>
	/// The only class in this file marked Serializable.
	/// </summary>
	[Serializable]
	public class DropdownItem
	{
		public string RecId;
		public string Name;
	}

	public class IntegrationResponse
	{
		public int Code;
		public string Message;
	}
	
	public class IntegrationStatusResponse
	{
		public string Status;
		public string Message;
	}

	public class ConnectionGridInfo
	{
		public string RecId;
		public string Name;
		public string Type;
		public string TypeDisplay;
		public string Server;
		/// <summary>
		/// IsActive and IsPublished are strings here, whereas CommonConnectionGridInfo keeps
		/// IsActive as a bool.
		/// </summary>
		public string IsActive;
		public string IsPublished;
		public string IntegrationId;
		public string IntegrationName;
		public DateTime CreatedDateTime;
		public DateTime LastModDateTime;
	}

	public class MappingInfo
	{
		public string RecId;
		public string Name;
		public string MappingDefinition;
		public bool isExport;
		/// <summary>
		/// Not initialized, so Schedules is null until a caller assigns a list.
		/// </summary>
		public List<string> Schedules;
		/// <summary>
		/// BatchSize, MaxSize and SeedTime are held as text and are not parsed here.
		/// </summary>
		public string BatchSize;
		public string MaxSize;
		public string Settings;
		public string SeedTime;
	}

	public class ScheduleGridInfo
	{
		public string RecId;
		public string Name;
		public string Type;
		public string SchTime;
		public string SchDate;
		public string Description;
		public DateTime StartTime;
		/// <summary>
		/// StartTime and EndTime default to DateTime.MinValue if left unset, while SchTime and
		/// SchDate carry text.
		/// </summary>
		public DateTime EndTime;
	}

	public class CommonConnectionGridInfo
	{
		public string RecId;
		public bool IsChild;
		public bool HasChild;
		public string Type;
		public string IntegrationName;
		public string Description;
		public bool IsActive;
		public string ResponseXml;
		public string ServiceName;
		public string ServiceAddress;
		public string Login;
		public bool IsInternal;
		public bool UseGlobal;
		public string ServiceId;
		public string ConnId;
		public string Script;
		public string IntId;
		public bool IsServiceActive;
		public DateTime LastModDateTime;
	}

	public class CommonServiceInfo
	{
		public string RecId;
		public string Name;
		public string Address;
		public string Login;
		public string Password;
		public bool IsInternal;
		public bool UseGlobal;
		public string Description;
		public bool IsRequest;
		public string LatestJsonData;
		public string Script;
		public string ResponseXml;
		public string Type;
	}

	public class CommonRepositoryInfo
	{
		public string Module;
		public string RecId;
		public string Type;
		public string Name;
		public bool IsSystem;
		public string Reference;
		public string Description;
		public string ContentType;
		/// <summary>
		/// CreatedDateTime and LastModDateTime default to DateTime.MinValue if left unset.
		/// </summary>
		public DateTime CreatedDateTime;
		public string CreatedBy;
		public DateTime LastModDateTime;
		public string LastModBy;
		public string Content;
	}
}
