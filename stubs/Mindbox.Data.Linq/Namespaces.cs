// Stand-in for Mindbox.Data.Linq (a LINQ to SQL fork with no served package): the data layer's files import
// these namespaces but use none of their types, so only the namespaces are declared.
namespace Mindbox.Data.Linq { }
namespace Mindbox.Data.Linq.SqlServer { }
namespace Mindbox.Data.Linq.Framework { }
namespace Mindbox.Data.Linq.Pattern { }
namespace Mindbox.Data.Linq.QueryBuilder { }
