/*
 * Address-book searches over users, teams and contact groups, each passing its table ref and a
 * name and email column to FindAddressBookCustomObject. Also lists the current user's private
 * quick actions as toolbar items and deletes an email attachment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Security.SaaS;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.Extensions;

namespace SaaS.WebUI.QuickActions
{
	public static partial class QuickActionsController
	{
		private const string TeamTableRef = "StandardUserTeam#";
		private const string ContactGroupTableRef = "ContactGroup#";

		public static object FindAddressBookUsers(string value, ISessionContext sessionContext)
		{
			// Unlike the team and contact-group refs, the user table is looked up per session.
			string userTableRef = AuthorizationSaaS.CachedUserInfo.GetCurrentUserTable(sessionContext).TableRef;
			return FindAddressBookCustomObject(userTableRef, new[] { "DisplayName", "PrimaryEmail" }, value, sessionContext);
		}

		public static object FindAddressBookTeams(string value, ISessionContext sessionContext)
		{
			return FindAddressBookCustomObject(TeamTableRef, new[] { "Team", "TeamEmail" }, value, sessionContext);
		}

		public static object FindAddressBookContactGroups(string value, ISessionContext sessionContext)
		{
			return FindAddressBookCustomObject(ContactGroupTableRef, new[] { "Name", "Email" }, value, sessionContext);
		}

		public static List<ObjectToolbarItemDef> GetPrivateQuickActionToolbar(string tableRef, string type, string userName, ISessionContext sessionContext)
		{
			// An action counts as the user's when its OwnerId equals either the current user's
			// business object id or userName, case-insensitively; shared actions with no owner are
			// left out, and an empty type keeps every action type.
			string ownerId = AuthorizationSaaS.CachedUserInfo.GetCurrentUserBusinessObjectId(sessionContext);
			return DataLayer.Meta.Readonly.GetAll<QuickActionMetaData>(sessionContext)
				.Where(qa => string.Equals(qa.TableRef, tableRef, StringComparison.OrdinalIgnoreCase)
					&& !string.IsNullOrEmpty(qa.OwnerId)
					&& (string.Equals(qa.OwnerId, ownerId, StringComparison.OrdinalIgnoreCase) || string.Equals(qa.OwnerId, userName, StringComparison.OrdinalIgnoreCase))
					&& (string.IsNullOrEmpty(type) || string.Equals(qa.ActionType, type, StringComparison.OrdinalIgnoreCase)))
				.OrderBy(qa => qa.Name, StringComparer.OrdinalIgnoreCase)
				.Select(qa => new ObjectToolbarItemDef
				{
					Kind = ObjectToolbarItemKind.Action,
					Command = ObjectToolbarCommand.Action,
					ActionId = qa.Id,
					ActionType = qa.ActionType,
					Text = qa.Name,
					ToolTip = qa.Name,
					ItemId = qa.Id,
					Private = true
				})
				.ToList();
		}

		public static void DeleteEmailAttachment(string attachmentId, ISessionContext sessionContext)
		{
			// An empty id deletes nothing.
			if (string.IsNullOrEmpty(attachmentId))
			{
				return;
			}
			// Attachment settings are read for the session's application id.
			var configuration = ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(sessionContext.ApplicationID());
			AttachmentsController.DeleteAttachment(sessionContext, configuration, new AttachmentEntity { ID = attachmentId });
		}
	}
}
