using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	internal sealed class ModuleInitializerAttribute : Attribute
	{
	}
}

namespace SaaS.Tests
{
	internal static class TestsStart
	{
		// before any test: the SSO settings, the configuration stand-in's, the Redis cache's and the feature flags' are read from App.config while it is still
		// the configuration, since the first System.Web request of any test hides it (see SystemWebContext)
		[ModuleInitializer]
		internal static void Start()
		{
			RuntimeHelpers.RunClassConstructor(typeof(global::DataLayer.Security.Sso.SsoAuthenticationConfiguration).TypeHandle);
			RuntimeHelpers.RunClassConstructor(typeof(CentralConfig.StandIn.ConfigServiceStandIn).TypeHandle);
			RuntimeHelpers.RunClassConstructor(typeof(HEAT.Cache.Redis.RedisCache).TypeHandle);
			RuntimeHelpers.RunClassConstructor(typeof(PatchManagementStandIn.PatchManagementModule).TypeHandle); // the stand-ins' addresses too
			RuntimeHelpers.RunClassConstructor(typeof(TrustedAgentServiceStandIn.TrustedAgentServiceModule).TypeHandle);
			RuntimeHelpers.RunClassConstructor(typeof(NeuronsStandIn.NeuronsWorkflowServiceModule).TypeHandle);
			RuntimeHelpers.RunClassConstructor(typeof(Integration.LdapAgentTests).TypeHandle);
			global::System.GC.KeepAlive(global::DataLayer.Features.FeatureFactory.Instance);
		}
	}
}
