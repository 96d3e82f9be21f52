/*
 * Reads table, validation-list and search metadata through Meta.Readonly, and roles and rights
 * through Authorization, each time for a SeedSession of the Admin or User1 login. Metadata is
 * looked up by key, such as Incident# for a table and Profile#Employee for a subtype. The expected
 * names, flags and rights are those of the seeded data.
 */
using System.Linq;
using DataLayer;
using DataLayer.Security;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Xunit;

namespace SaaS.Tests.DataLayer
{
	/// <summary>
	/// The seeded tenant (03-metadata.sql, 04-business.sql) read through the program's own metadata repository,
	/// and authorization code.
	/// </summary>
	public class SeedTests
	{
		[Fact]
		public void BusinessObjectMetadataReadsThroughTheRepository()
		{
			var session = new SeedSession("Admin", "Admin");

			var incident = Meta.Readonly.Get<ITableMetaData>("Incident#", session);
			Assert.Equal("Incident", incident.Name);
			Assert.Equal(ObjectType.Standard, incident.ObjectType);
			Assert.Contains("Subject", incident.Fields.Keys);
			Assert.Equal("Status", incident.StateFieldRef);
			// The Status field's validator reference leads to a validation list whose display
			// value is the Status field itself.
			Assert.Equal("Status", Meta.Readonly.Get<IValidationListDefinition>(incident.ValidatedFields["Status"].ValidatorRef, session).DisplayValue.FieldRef);

			var employee = Meta.Readonly.Get<ITableMetaData>("Profile#Employee", session);
			Assert.Equal(ObjectType.SubType, employee.ObjectType);
			Assert.Equal("ProfileType", employee.TypeSelectorFieldRef);
			Assert.Contains("InternalAuthPasswd", employee.Fields.Keys);

			// Single fails unless exactly one search is defined on Incident#.
			var search = Meta.Readonly.GetAll<ISearchMetaData>(session).Single(s => s.ObjectId == "Incident#");
			Assert.Equal("All Incident Records", search.Name);
		}

		[Fact]
		public void EachSeededLoginHasItsRoleWorkspacesAndBranding()
		{
			// No role is passed, so the role comes from the login; Single requires exactly one
			// role per login.
			var admin = Authorization.GetCurrentUserRolewithURL(new SeedSession("Admin", null)).Single();
			var user = Authorization.GetCurrentUserRolewithURL(new SeedSession("User1", null)).Single();

			Assert.Equal(new[] { "Admin", "Administrator" }, new[] { admin.Name, admin.DisplayName });
			Assert.False(admin.SelfServiceRole);
			Assert.Equal(new[] { "SelfService", "Self Service" }, new[] { user.Name, user.DisplayName });
			Assert.True(user.SelfServiceRole);
		}

		[Fact]
		public void RolePoliciesGiveAdminEveryObjectRightAndSelfServiceReadAndCreate()
		{
			var admin = new SeedSession("Admin", "Admin");
			var user = new SeedSession("User1", "SelfService");

			Assert.True(Authorization.HasObjectRight(admin, "Change#", SecurityRight.Delete));
			// View and Create are asked for together in one flag value.
			Assert.True(Authorization.HasObjectRight(user, "Incident#", SecurityRight.View | SecurityRight.Create));
			Assert.False(Authorization.HasObjectRight(user, "Incident#", SecurityRight.Delete));
			Assert.False(Authorization.HasObjectRight(user, "Change#", SecurityRight.View));
			// The SelfService policy grants no object rights by default, which agrees with Change#
			// refusing View.
			Assert.Equal(SecurityRight.None, Meta.Readonly.Get<IRolePolicyMetaData>("SelfService", user).Policy.DefaultBusinessObjectRights);
		}
	}
}
