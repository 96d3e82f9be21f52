/*
 * Works out what the current session may do with objects of a system module. View, edit and delete
 * are granted by a Global-scope right, or by a User-scope right when the caller owns the object.
 * Create accepts either scope without any owner check, and global edit needs Global-scope update.
 * Every check goes through HasModuleRights, which counts a KeyNotFoundException from the
 * authorization lookup as the right being granted.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition;
using SaaS.FusionSettings;
using SystemModule = DataLayer.Security.Authorization.SystemModule;
using Authorization = DataLayer.Security.Authorization;

namespace HEAT.Permissions.Controllers
{
	public static class SystemPermissionController
	{
		public static SystemPermissionSecurityRights GetObjectSecurityRight(SystemModule module, ISessionContext context)
		{
			return GetObjectSecurityRight(module, context, null);
		}

		/// <summary>
		/// ownerId may match either the login id or the current user's record id. With a null or
		/// empty ownerId, IsOwner is false, so only Global-scope rights count.
		/// </summary>
		public static SystemPermissionSecurityRights GetObjectSecurityRight(SystemModule module, ISessionContext context, string ownerId)
		{
			bool isOwner = IsOwner(context, ownerId);
			return new SystemPermissionSecurityRights
			{
				View = HasRight(module, context, isOwner, SecurityRight.View),
				Edit = HasRight(module, context, isOwner, SecurityRight.Update),
				Delete = HasRight(module, context, isOwner, SecurityRight.Delete),
				GlobalEdit = CanGlobalEditObject(module, context)
			};
		}

		/// <summary>
		/// Needs no owner: one check passes if the create right is held at either Global or User
		/// scope.
		/// </summary>
		public static bool CanCreateObject(SystemModule module, ISessionContext context)
		{
			return HasModuleRights(module, context, new[] { Scope.Global, Scope.User }, SecurityRight.Create);
		}

		public static bool CanDeleteObject(SystemModule module, ISessionContext context, string ownerId)
		{
			return HasRight(module, context, IsOwner(context, ownerId), SecurityRight.Delete);
		}

		public static bool CanGlobalEditObject(SystemModule module, ISessionContext context)
		{
			return HasModuleRights(module, context, new[] { Scope.Global }, SecurityRight.Update);
		}

		/// <summary>
		/// The Global check runs first and the User check only runs for owners. For example, a user
		/// with only User-scope Delete passes for their own object and fails for someone else's.
		/// </summary>
		private static bool HasRight(SystemModule module, ISessionContext context, bool isOwner, SecurityRight right)
		{
			return HasModuleRights(module, context, new[] { Scope.Global }, right)
				|| (isOwner && HasModuleRights(module, context, new[] { Scope.User }, right));
		}

		/// <summary>
		/// A KeyNotFoundException from the lookup returns true, so the right is treated as granted
		/// for keys the lookup does not find. Any other exception propagates to the caller.
		/// </summary>
		private static bool HasModuleRights(SystemModule module, ISessionContext context, ICollection<Scope> scopes, SecurityRight right)
		{
			try
			{
				return Authorization.HasModuleRights(context, module, scopes, right);
			}
			catch (KeyNotFoundException)
			{
				return true;
			}
		}

		/// <summary>
		/// Compares case-insensitively against the login id first, then against the current user's
		/// record id, so an owner stored in either form is recognised.
		/// </summary>
		private static bool IsOwner(ISessionContext context, string ownerId)
		{
			if (string.IsNullOrEmpty(ownerId))
			{
				return false;
			}
			return string.Equals(ownerId, context.LoginID(), StringComparison.OrdinalIgnoreCase)
				|| string.Equals(ownerId, ExpressionFunction.GetCurrentUserRecId(context), StringComparison.OrdinalIgnoreCase);
		}
	}
}
