// Namespaces that first-commit files import with `using` while none of their types is in the program yet.
namespace DALSATIA.Service.Common { }
