/*
 * Builds the company information shown in application setup from three sources. The tenant contact
 * and display names come from the central config service. Time zone, locale and currency options
 * come from the tenant database. Hours of operation come from a definition whose id is kept in the
 * state store. Anything not found keeps its default, and hours default to Monday to Friday, 08:00
 * to 17:00.
 */
using System;
using System.Linq;
using DataLayer;
using ServiceManager.Service.Common;
using CompanyInformationConst = SaaS.WebUI.AdminUI.Controllers.ApplicationSetup.Constants;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
	internal static partial class CompanyInformationController
	{
		/// <summary>
		/// These are counts of half hours from midnight: 16 is 08:00 and 34 is 17:00.
		/// </summary>
		private const int DefaultFromHalfHours = 16;
		private const int DefaultToHalfHours = 34;

		public static CompanyInformation GetCompanyInformation(ISessionContext ctx)
		{
			var info = new CompanyInformation
			{
				PrimaryContact = new ContactInfo(),
				UserContact = new ContactInfo(),
				hop = new HoursOfOperations { WorkingDays = WeekSchedule.MonToFri, FromHalfHours = DefaultFromHalfHours, ToHalfHours = DefaultToHalfHours }
			};

			var service = ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();
			var contact = service.GetTenantContact(ctx.ApplicationID());
			if (contact != null)
			{
				// The name is split at the first space, so "Alpha Beta Gamma" gives first name
				// "Alpha" and last name "Beta Gamma". A name with no space goes wholly into the
				// first name with an empty last name.
				var fullName = (contact.FullName ?? string.Empty).Trim();
				int space = fullName.IndexOf(' ');
				info.PrimaryContact.FirstName = space > 0 ? fullName.Substring(0, space) : fullName;
				info.PrimaryContact.LastName = space > 0 ? fullName.Substring(space + 1).Trim() : string.Empty;
				info.PrimaryContact.Email = contact.PrimaryEmail;
				info.PrimaryContact.Phone = contact.PrimaryPhone;
			}

			var host = ctx.Host();
			// The host is matched case-insensitively against tenant URLs. An empty host, a null
			// list or no match falls back to the application ID as the company name.
			var displayName = service.GetActiveTenantDisplayNames()?
				.FirstOrDefault(t => !string.IsNullOrEmpty(host) && string.Equals(t.TenantUrl, host, StringComparison.OrdinalIgnoreCase));
			info.CompanyName = displayName != null ? displayName.DisplayName : ctx.ApplicationID();

			using (var conn = new Connection(ctx))
			{
				info.DefaultTimeZoneId = GetDefaultOption(conn, CompanyInformationConst.DEFAULT_TIMEZONE);
				info.DefaultCultureName = GetDefaultOption(conn, CompanyInformationConst.DEFAULT_LOCALE);
				bool displayCurrencyName;
				// The flag stays false unless the option parses as a boolean true; bool.TryParse
				// ignores case.
				info.DisplayCurrencyName = bool.TryParse(GetDefaultOption(conn, CompanyInformationConst.DEFAULT_DISPLAYCURRENCYNAME), out displayCurrencyName) && displayCurrencyName;
				info.DefaultCurrencyName = GetDefaultOption(conn, CurrencyController.DefaultCurrencyCodeOptionName);

				// The default hours id is kept under class "org-hop", instance "default", property
				// "id". A non-string value counts as absent.
				string id = StateTableHelper.GetValue(conn, "org-hop", "default", "id") as string;
				if (!string.IsNullOrEmpty(id) && HopExistsById(id, conn))
				{
					var def = HOPdatabase.GetDef(id, conn);
					if (def != null)
					{
						info.hop.TZ = def.TimeZoneId;
						var schedule = def.Schedules?.FirstOrDefault();
						if (schedule?.RecurringEvent != null)
						{
							var start = schedule.RecurringEvent.DTStart;
							var end = schedule.RecurringEvent.DTEnd;
							// Minutes are floored to the half hour: 08:45 gives 16 + 45/30 = 17,
							// which is 08:30.
							info.hop.FromHalfHours = start.Hour * 2 + start.Minute / 30;
							info.hop.ToHalfHours = end.Hour * 2 + end.Minute / 30;
							// Only the frequency is checked, not the rule's days. Weekly means
							// Monday to Friday, and no rule or any other frequency means all week.
							info.hop.WorkingDays = schedule.RecurringEvent.RRule != null && schedule.RecurringEvent.RRule.Frequency == FrequencyType.Weekly
								? WeekSchedule.MonToFri
								: WeekSchedule.AllWeek;
						}
					}
				}
			}

			return info;
		}
	}
}
