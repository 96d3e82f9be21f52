/*
 * Supplies custom store lists for a request, using the current session resolved through the
 * account service. Building an instance runs SecurityController.DoAuth on HttpContext.Current, so
 * it needs a live HTTP request.
 */
using System;
using System.Collections.Generic;
using System.Web;
using DataLayer;
using HEAT.Services.HEATTimeZoneMetaData;
using HEAT.WebUI;
using HEAT.WebUI.CustomStore;
using Ninject;
using SaaS.WebUI.Services;
using SaaS.WebUI.SolutionConfiguration;

namespace SaaS.WebUI
{
    public partial class CustomStoreProvider : ICustomStoreProvider
    {
    IAccountService accountService;

    public CustomStoreProvider(IAccountService accountService)
    {
      this.accountService = accountService;
      SecurityController.DoAuth(HttpContext.Current, false, null);
    }

    protected ISessionContext SessionContext
    {
      get
      {
        // Resolved again on each read from the current request's Items, not stored in the
        // instance.
        return accountService.GetCurrentSessionContext(HttpContext.Current.Items);
      }
    }

    /// <summary>
    /// Only TimeZones is filled, using the partial class's GetTimeZones. Any other requested type
    /// is simply absent from the result, and a null list throws.
    /// </summary>
    public Dictionary<CustomStoreType, CustomStoreInfo> GetCustomListsInfo(List<CustomStoreType> types)
    {
      var ret = new Dictionary<CustomStoreType, CustomStoreInfo>();

      if (types.Contains(CustomStoreType.TimeZones))
        ret.Add(CustomStoreType.TimeZones, GetTimeZones());

      return ret;
    }
    }
}
