/*
 * Checks how a feature-flag connection string splits into a provider name, a feature prefix and a
 * parameter map, including blank input.
 */
using DataLayer.Features;
using Xunit;

namespace SaaS.Tests.DataLayer
{
	public class FeatureConfigurationParserTests
	{
		[Fact]
		public void FeatureFlagConnectionNamesProviderPrefixAndParameters()
		{
			// The first segment without = is the provider. Parameter keys are lower-cased (Cache
			// becomes cache), a key without = maps to an empty string, and blanks after ; are
			// dropped.
			var config = FeatureConfiguration.FromConnectionString("Redis; prefix=heat.; Cache=30;Verbose");

			Assert.Equal("Redis", config.ProviderName);
			Assert.Equal("heat.", config.FeaturePrefix);
			Assert.Equal("30", config.Parameters["cache"]);
			Assert.Equal("", config.Parameters["verbose"]);
		}

		[Fact]
		public void BlanksAroundTheEqualsSignAreNotPartOfTheValue()
		{
			var config = FeatureConfiguration.FromConnectionString("provider = Redis; prefix = heat.");

			Assert.Equal("Redis", config.ProviderName);
			Assert.Equal("heat.", config.FeaturePrefix);
		}

		[Fact]
		public void EmptyConnectionKeepsTheCentralConfigProvider()
		{
			// Blank input falls back to the CentralConfig provider with no parameters.
			var config = FeatureConfiguration.FromConnectionString("  ");

			Assert.Equal("CentralConfig", config.ProviderName);
			Assert.Empty(config.Parameters);
		}
	}
}
