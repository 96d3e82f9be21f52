// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.EngineFactory.
using dotless.Core.configuration;

namespace dotless.Core
{
	public class EngineFactory
	{
		public EngineFactory()
			: this(DotlessConfiguration.GetDefault())
		{
		}

		public EngineFactory(DotlessConfiguration configuration)
		{
			Configuration = configuration ?? DotlessConfiguration.GetDefault();
		}

		public DotlessConfiguration Configuration { get; set; }

		public ILessEngine GetEngine()
		{
			return GetEngine(new ContainerFactory());
		}

		/// <summary>
		/// Unlike dotless, this ignores containerFactory and Configuration when building the
		/// engine.
		/// </summary>
		public ILessEngine GetEngine(ContainerFactory containerFactory)
		{
			return new ParameterDecorator(new LessEngine(), new LessParameters());
		}
	}
}
