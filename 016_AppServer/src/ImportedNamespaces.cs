// Namespaces that first-commit files import with `using` while none of their types is in the program yet.
namespace AppServer.CacheNotifications.Contracts { }
namespace AppServer.CacheNotifications.MessageContent { }
namespace AppServer.Common.Exceptions { }
namespace AppServer.Common.ServiceAPI.Implementation { }
namespace AppServer.ConnectionManagement { }
namespace AppServer.Contract { }
namespace AppServer.CoreDefinition { }
namespace AppServer.HealthMonitor.Classes { }
namespace AppServer.ObjectMatch { }
namespace AppServer.ObjectMatch.Entities { }
namespace AppServer.SiteHandling { }
namespace AppServer.Management.Localization { }
namespace AppServer.Metadata { }
namespace AppServer.Model.DesignTimeData { }
namespace AppServer.Model.LocalizationData { }
namespace AppServer.Model.WorkSpaceJson { }
namespace AppServer.Settings { }
