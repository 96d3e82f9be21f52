using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web;
using ServiceManager.Logging;
using DataLayer;
using HEAT.Cache;
using SaaS.WebUI.AdminUI.Models.Menus;
using SaaS.WebUI.Core;
using SaaS.WebUI.Services;
using SaaS.WebUI.Services.Email;
using CompanyInformationConst = SaaS.WebUI.AdminUI.Controllers.ApplicationSetup.Constants;


namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
	/// <summary>Contains CompanyInformation page specific methods.</summary>
	internal static partial class CompanyInformationController
	{
		private const SubSystemID LogSubSystem = (SubSystemID)118;

		/// <summary>Sets the CompanyInformation page elements.</summary>
		/// <param name="info">CompanyInformation that comes from the page.</param>
		/// <param name="pageId">The question's page id.</param>
		/// <param name="ctx">SessionContext class object.</param>
		public static void SetCompanyInformation(CompanyInformation info, string pageId, ISessionContextEx ctx)
		{
			try
			{
				var service = ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();
				var tenantContact = new CentralConfig.Contract.TenantContact()
				{
						FullName = string.Format("{0} {1}",info.PrimaryContact.FirstName, info.PrimaryContact.LastName),
						PrimaryEmail = info.PrimaryContact.Email,
						PrimaryPhone = info.PrimaryContact.Phone
				};
				service.SaveTenantContact(ctx.ApplicationID(), ctx.LoginID(), ctx.CurrentRole(), ctx.SessionId(), ctx.BuildVersion(), tenantContact);
				service.SetTenantDisplayName(ctx.ApplicationID(), ctx.LoginID(), ctx.CurrentRole(), ctx.SessionId(), ctx.BuildVersion(), info.CompanyName);
				var key = SecurityController.GetTenantCofigurationCacheKey(ctx.ApplicationID());
				HeatCacheController.Cache.Delete(new[] { key.ToString() });

				using (var conn = new Connection(ctx))
				{
					var today = DateTime.UtcNow;
					today = today.Subtract(today.TimeOfDay);
					var recFrom = today;
					recFrom = recFrom.AddHours(info.hop.FromHalfHours / 2);
					recFrom = recFrom.AddMinutes((info.hop.FromHalfHours % 2) * 30);
					var recTo = today;
					recTo = recTo.AddHours(info.hop.ToHalfHours / 2);
					recTo = recTo.AddMinutes((info.hop.ToHalfHours % 2) * 30);
					if (recFrom >= recTo)
					{
						recTo = recTo.AddDays(1);
					}
					var rec = new RecurrencePattern
					{
						Interval = 1
					};
					if (info.hop.WorkingDays == WeekSchedule.MonToFri)
					{
						rec.Frequency = FrequencyType.Weekly;
						rec.ByDay = new[]
						{
							new DaySpecifier { DayOfWeek = DayOfWeek.Monday },
							new DaySpecifier { DayOfWeek = DayOfWeek.Tuesday },
							new DaySpecifier { DayOfWeek = DayOfWeek.Wednesday },
							new DaySpecifier { DayOfWeek = DayOfWeek.Thursday },
							new DaySpecifier { DayOfWeek = DayOfWeek.Friday }
						}.ToList();
					}
					else
					{
						rec.Frequency = FrequencyType.Daily;
					}
					var hopDef = new HOPdefinition
					{
						TimeZoneId = info.hop.TZ,
						Schedules = new[]
						{
							new HOPdefinition.Schedule
							{
								Open = true,
								Calendar = null,
								SingleEvents = null,
								Name = (info.hop.WorkingDays == WeekSchedule.MonToFri ? "Monday through Friday" : "All Week"),
								RecurringEvent = new RecurringEvent
								{
									DTStart = recFrom,
									DTEnd = recTo,
									RRule = rec
								}
							}
						}.ToList()
					};
					// get current HOP setting
					string id = StateTableHelper.GetValue(conn, "org-hop", "default", "id") as string;
					if(string.IsNullOrEmpty(id) || !HopExistsById(id, conn)) // should we create a new one?
					{
						// Generate friedly short name which do not exists in database.
						var createFromName = "Default Hours Of Operation";
						var exists = HopExists(createFromName, conn);
						var index = 0;
						if (exists)
						{
							while (exists)
							{
								exists = HopExists(createFromName + (++index), conn);
							}
							createFromName += index;
						}
						hopDef.Id = ODB.NewGuid(ctx.ApplicationID());
						hopDef.Name = createFromName;
						HOPdatabase.InsertDef(hopDef, ctx, conn);
						// remember this hours of operations Id
						StateTableHelper.SetValue(conn, "org-hop", "default", "id", hopDef.Id);
					}
					else // update existing HOP
					{
						var def = HOPdatabase.GetDef(id, conn);
						// id & name do not change
						hopDef.Id = id;
						hopDef.Name = def.Name;
						HOPdatabase.UpdateDef(hopDef, ctx, conn);
					}
					//default TZ option
					SaveDefaultOption(info.DefaultTimeZoneId, CompanyInformationConst.DEFAULT_TIMEZONE, conn);
					//default culture option
					SaveDefaultOption(info.DefaultCultureName, CompanyInformationConst.DEFAULT_LOCALE, conn);
					//Display Currency Name option
					SaveDefaultOption(info.DisplayCurrencyName.ToString(), CompanyInformationConst.DEFAULT_DISPLAYCURRENCYNAME, conn);
					//default Telemetry Configuration - JSON.
					SaveDefaultOption(JsonReadWrite.JsonObject.ObjectToJson(info.TelemetryConfig),DataLayer.TenantTelemetryConst.TELEMETRY_CONFIG_OPTION_NAME,conn);
					// Default currency option
					DataLayer.CurrencyController.SetDefaultCurrency(info.DefaultCurrencyName, ctx, conn);
						
					ApplicationSetupController.PageCompleted(conn, pageId);
				}
			}
			catch (ReflectionTypeLoadException ex)
			{
				new LogAccess().LogError(LogSubSystem, LoggingContext.FromSessionContext(ctx), ex, null, null);
				foreach(var e in ex.LoaderExceptions)
				{
					new LogAccess().LogError(LogSubSystem, LoggingContext.FromSessionContext(ctx), e, null, null);
				}
				throw;
			}
			catch(Exception ex)
			{
				new LogAccess().LogError(LogSubSystem, LoggingContext.FromSessionContext(ctx), ex, null, null);
				throw;
			}
		}

		/// <summary>Save option value in default account (UserId == '0').</summary>
		/// <param name="optionName">Option name.</param>
		/// <param name="value">Option value.</param>
		/// <param name="conn">DataLayer.Connection class open connection instance.</param>
		private static void SaveDefaultOption(string value, string optionName, IConnection conn)
		{
			UserOptionController.SaveDefaultOption(optionName, value, conn);
		}

		/// <summary>Get option value from default account (UserId == '0').</summary>
		/// <param name="conn">DataLayer.Connection class open connection instance.</param>
		/// <param name="optionName"></param>
		/// <returns>Option value.</returns>
		private static string GetDefaultOption(IConnection conn, string optionName)
		{
		    return UserOptionController.GetDefaultOption(conn, optionName, null);
		}
	}

	/// <summary>Contains CompanyInformation page elements.</summary>
	public class CompanyInformation
	{
		/// <summary>CompanyName.</summary>
		public string CompanyName;
		/// <summary>ContactInfo.</summary>
		public ContactInfo PrimaryContact;
		/// <summary>ContactInfo.</summary>
		public ContactInfo UserContact;
		/// <summary>CommunicationMode.</summary>
		public CommunicationMode PreferredCommunicationMode;
		/// <summary>HoursOfOperations.</summary>
		public HoursOfOperations hop;
		/// <summary>Default time zone id.</summary>
		public string DefaultTimeZoneId;
		/// <summary>Default culture name.</summary>
		public string DefaultCultureName;
		/// <summary>Default culture Currency.</summary>
		public string DefaultCurrencyName;
		/// <summary>Flag to indicate if the currency name need to be displayed.</summary>
		public bool DisplayCurrencyName;
		/// <summary>Time zones to be displayed.</summary>
		public IEnumerable<SaaS.WebUI.Services.HoursOfOperation.TimeZoneData> timezones;
		/// <summary>Cultures to be displayed.</summary>
        public IEnumerable cultures;
		/// <summary>Determinates if more than one HOP exists.</summary>
		public bool MoreThanOneHOPs;
		/// <remarks />
		public IEnumerable currencies;
		/// <summary>
		/// Default Telemetry Configuration Settings
		/// </summary>
		public TenantLevelTelemetryConfigList TelemetryConfig;
	}

	/// <summary>Contains HoursOfOperations.</summary>
	public class HoursOfOperations
	{
		/// <summary>Determinates what week schedule is to be used.</summary>
		public WeekSchedule WorkingDays;
		/// <summary>Working hours From.</summary>
		public int FromHalfHours;
		/// <summary>Working hours To.</summary>
		public int ToHalfHours;
		/// <summary>TimeZone.</summary>
		public string TZ;
	}

	/// <summary>Contains ContactInfo.</summary>
	public class ContactInfo
	{
		/// <summary>FirstName.</summary>
		public string FirstName;
		/// <summary>LastName.</summary>
		public string LastName;
		/// <summary>Phone.</summary>
		public string Phone;
		/// <summary>Email.</summary>
		public string Email;
	}
}
