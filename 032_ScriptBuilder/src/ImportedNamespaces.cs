// Namespaces that first-commit files import with `using` while none of their types is in the program yet.
namespace ScriptBuilder.Attribute { }
namespace ScriptBuilder.Cache { }
namespace ScriptBuilder.Parser { }
namespace ScriptBuilder.Stream { }
