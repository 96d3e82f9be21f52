// Namespaces that first-commit files import with `using` while none of their types is in the program yet.
namespace ActionShared.ActionData.RequestCreate { }
namespace ActionShared.ActionItems { }
namespace ActionShared.ClientData { }
namespace ActionShared.CompositeWork { }
namespace ActionShared.ExecutionContext { }
namespace ActionShared.RequestCreate { }
namespace ActionShared.Helpers.Integration { }
