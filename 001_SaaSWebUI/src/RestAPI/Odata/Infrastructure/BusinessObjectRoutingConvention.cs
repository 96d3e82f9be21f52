/*
 * Picks the controller and action for OData requests in the Web API OData routing pipeline.
 * SelectController takes the first URI piece after "odata/" through getControllerFromRequestURI
 * and accepts three names, and only when the parsed path starts with an entity set. SelectAction
 * first matches fixed navigation and $ref path templates by HTTP method, writing the parent key,
 * related key, navigation name and entity type names into RouteData for the chosen action. Failing
 * those, it applies per-method rules built on the last path segment, the raw URI's last segment
 * and the "ODataDataSource" request property. A null result from either method means this
 * convention does not handle the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Controllers;
using Microsoft.AspNet.OData.Routing;
using Microsoft.AspNet.OData.Routing.Conventions;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using ODataPath = Microsoft.AspNet.OData.Routing.ODataPath;

namespace SaaS.WebUI.RestAPI.Odata.Infrastructure
{
    /// <summary>
    /// Holds no fields; each call reads only its arguments, so one instance can serve every
    /// request.
    /// </summary>
    public class BusinessObjectRoutingConvention : IODataRoutingConvention
    {
        /// <summary>
        /// Checks run in a fixed order: navigation GET, navigation/key GET, navigation/$ref,
        /// navigation/key/$ref, then the POST, GET and DELETE fallbacks. The first match wins. A
        /// template branch whose method does not match falls through to the fallbacks, so GET on a
        /// $ref path reaches the GET rules.
        /// </summary>
        public string SelectAction(ODataPath odataPath, HttpControllerContext controllerContext, ILookup<string, HttpActionDescriptor> actionMap)
        {
           
            // The template is the one built by the OData path parser. For example, GET
            // Customers(5)/Orders yields "~/entityset/key/navigation": segment 0 is the entity
            // set, segment 1 the key and segment 2 the navigation.
            if (odataPath.PathTemplate == "~/entityset/key/navigation" && controllerContext.Request.Method == HttpMethod.Get)
            {               
                    // Last() is used here while the other branches index segment 2. For this
                    // three-segment template both give the same segment.
                    var navigationSegment = (odataPath.Segments.Last() as NavigationPropertySegment);
                    var keySegment = odataPath.Segments[1] as KeySegment;
                    // Returning null tells the routing layer that this convention has no action
                    // for the request.
                    if (navigationSegment == null || keySegment == null)
                    {
                        return null;
                    }

                    // Casting DeclaringType to IEdmEntityType gives the parent's type.
                    // ToEntityType gives the navigation target's entity type, the element type
                    // when the navigation is a collection.
                    var parentEntityType =navigationSegment.NavigationProperty.DeclaringType as Microsoft.OData.Edm.IEdmEntityType;
                    var entityType = navigationSegment.NavigationProperty.ToEntityType();
                    // The RouteData values become available to the selected action. "navigation",
                    // "childBoName", "parentBoName" and "TargetentityType" are custom keys;
                    // ODataRouteConstants.Key is the standard "key". Only the first key value is
                    // taken, so a composite key passes only its first part.
                    controllerContext.RouteData.Values["navigation"] = navigationSegment.NavigationProperty.Name;
                    controllerContext.RouteData.Values[ODataRouteConstants.Key] = keySegment.Keys.First().Value;
                    controllerContext.RouteData.Values["childBoName"] = entityType.Name;
                    controllerContext.RouteData.Values["parentBoName"] = parentEntityType.Name;
                    // Stores the IEdmEntityType object itself rather than its name, so the action
                    // gets the model type directly.
                    controllerContext.RouteData.Values["TargetentityType"] = entityType;
                    return "GetNavigation";
               
            }


            // Same as the template above plus a fourth segment, the key inside the navigated
            // collection. In Customers(5)/Orders(7), 5 goes to Key and 7 goes to RelatedKey.
            if (odataPath.PathTemplate == "~/entityset/key/navigation/key" && controllerContext.Request.Method == HttpMethod.Get)
            {
                var navigationSegment = odataPath.Segments[2] as NavigationPropertySegment;
                var keySegment = odataPath.Segments[1] as KeySegment;
                var selectedKeySegment = odataPath.Segments[3] as KeySegment;
                if (navigationSegment == null || keySegment == null)
                {
                    return null;
                }
                var parentEntityType = navigationSegment.NavigationProperty.DeclaringType as Microsoft.OData.Edm.IEdmEntityType;
                var entityType = navigationSegment.NavigationProperty.ToEntityType();
                controllerContext.RouteData.Values["navigation"] = navigationSegment.NavigationProperty.Name;
                controllerContext.RouteData.Values[ODataRouteConstants.Key] = keySegment.Keys.First().Value;
                controllerContext.RouteData.Values[ODataRouteConstants.RelatedKey] = selectedKeySegment.Keys.First().Value;
                controllerContext.RouteData.Values["childBoName"] = entityType.Name;
                controllerContext.RouteData.Values["parentBoName"] = parentEntityType.Name;
                controllerContext.RouteData.Values["TargetentityType"] = entityType;
                return "GetSelectedNavigation";

            }

             // $ref paths address the link rather than the related entity, so segment 2 is a
             // NavigationPropertyLinkSegment, not a NavigationPropertySegment. POST maps to the
             // one-to-many action, DELETE to DeleteNavigationRef, and PUT or PATCH to the
             // one-to-one action. Any other method falls through to the fallbacks.
             if (odataPath.PathTemplate == "~/entityset/key/navigation/$ref")
             {
                if (controllerContext.Request.Method == HttpMethod.Post)
                {
                   // Unlike the GET branches, the $ref branches do not set TargetentityType.
                   var navigationSegment = (odataPath.Segments[2] as NavigationPropertyLinkSegment);
                   var keySegment = odataPath.Segments[1] as KeySegment;
                   if (navigationSegment == null || keySegment == null)
                   {
                        return null;
                    }
                   var parentEntityType = navigationSegment.NavigationProperty.DeclaringType as Microsoft.OData.Edm.IEdmEntityType;
                   var entityType = navigationSegment.NavigationProperty.ToEntityType();
                    controllerContext.RouteData.Values["navigation"] = navigationSegment.NavigationProperty.Name;
                    controllerContext.RouteData.Values[ODataRouteConstants.Key] = keySegment.Keys.First().Value;
                    controllerContext.RouteData.Values["childBoName"] = entityType.Name;
                    controllerContext.RouteData.Values["parentBoName"] = parentEntityType.Name;
                    return "CreateNavigationRefForOnetoMany";
                }
                if (controllerContext.Request.Method == HttpMethod.Delete)
                {
                    var navigationSegment = odataPath.Segments[2] as NavigationPropertyLinkSegment;
                    var keySegment = odataPath.Segments[1] as KeySegment;
                    if (navigationSegment == null || keySegment == null)
                    {
                        return null;
                    }
                    var parentEntityType = navigationSegment.NavigationProperty.DeclaringType as Microsoft.OData.Edm.IEdmEntityType;
                    var entityType = navigationSegment.NavigationProperty.ToEntityType();
                    controllerContext.RouteData.Values["navigation"] = navigationSegment.NavigationProperty.Name;
                    controllerContext.RouteData.Values[ODataRouteConstants.Key] = keySegment.Keys.First().Value;
                    controllerContext.RouteData.Values["childBoName"] = entityType.Name;
                    controllerContext.RouteData.Values["parentBoName"] = parentEntityType.Name;
                    return "DeleteNavigationRef";
                }
                // PATCH is matched by comparing the method's string form, because it is tested
                // alongside the HttpMethod.Put property.
                if (controllerContext.Request.Method == HttpMethod.Put || controllerContext.Request.Method.ToString() == "PATCH")
                {
                    var navigationSegment = (odataPath.Segments[2] as NavigationPropertyLinkSegment);
                    var keySegment = odataPath.Segments[1] as KeySegment;
                    if (navigationSegment == null || keySegment == null)
                    {
                        return null;
                    }
                    var parentEntityType = navigationSegment.NavigationProperty.DeclaringType as Microsoft.OData.Edm.IEdmEntityType;
                    var entityType = navigationSegment.NavigationProperty.ToEntityType();
                    controllerContext.RouteData.Values["navigation"] = navigationSegment.NavigationProperty.Name;
                    controllerContext.RouteData.Values[ODataRouteConstants.Key] = keySegment.Keys.First().Value;
                    controllerContext.RouteData.Values["childBoName"] = entityType.Name;
                    controllerContext.RouteData.Values["parentBoName"] = parentEntityType.Name;
                    return "CreateNavigationRefForOnetoOne";
                }
            }

            // The key after the navigation picks which related entity's link is meant, as in
            // DELETE Customers(5)/Orders(7)/$ref. Both the parent key and the related key go into
            // RouteData, and the action name is chosen by method as above.
            if (odataPath.PathTemplate == "~/entityset/key/navigation/key/$ref") 
            {
                if (controllerContext.Request.Method == HttpMethod.Post)
                {
                    var navigationSegment = odataPath.Segments[2] as NavigationPropertyLinkSegment;
                    var keySegment = odataPath.Segments[1] as KeySegment;
                    var selectedKeySegment = odataPath.Segments[3] as KeySegment;
                    if (navigationSegment == null || keySegment == null)
                    {
                        return null;
                    }

                    var parentEntityType = navigationSegment.NavigationProperty.DeclaringType as Microsoft.OData.Edm.IEdmEntityType;
                    var entityType = navigationSegment.NavigationProperty.ToEntityType();
                    controllerContext.RouteData.Values["navigation"] = navigationSegment.NavigationProperty.Name;
                    controllerContext.RouteData.Values[ODataRouteConstants.Key] = keySegment.Keys.First().Value;
                    controllerContext.RouteData.Values[ODataRouteConstants.RelatedKey] = selectedKeySegment.Keys.First().Value;
                    controllerContext.RouteData.Values["childBoName"] = entityType.Name;
                    controllerContext.RouteData.Values["parentBoName"] = parentEntityType.Name;
                    return "CreateSelectedNavigationRef";
                }
                if (controllerContext.Request.Method == HttpMethod.Delete)
                {
                    var navigationSegment = odataPath.Segments[2] as NavigationPropertyLinkSegment;
                    var keySegment = odataPath.Segments[1] as KeySegment;
                    var selectedKeySegment = odataPath.Segments[3] as KeySegment;
                    if (navigationSegment == null || keySegment == null)
                    {
                        return null;
                    }

                    var parentEntityType = navigationSegment.NavigationProperty.DeclaringType as Microsoft.OData.Edm.IEdmEntityType;
                    var entityType = navigationSegment.NavigationProperty.ToEntityType();
                    controllerContext.RouteData.Values["navigation"] = navigationSegment.NavigationProperty.Name;
                    controllerContext.RouteData.Values[ODataRouteConstants.Key] = keySegment.Keys.First().Value;
                    controllerContext.RouteData.Values[ODataRouteConstants.RelatedKey] = selectedKeySegment.Keys.First().Value;
                    controllerContext.RouteData.Values["childBoName"] = entityType.Name;
                    controllerContext.RouteData.Values["parentBoName"] = parentEntityType.Name;
                    return "DeleteSelectedNavigationRef";
                }
                if (controllerContext.Request.Method == HttpMethod.Put || controllerContext.Request.Method.ToString() == "PATCH")
                {
                    var navigationSegment = odataPath.Segments[2] as NavigationPropertyLinkSegment;
                    var keySegment = odataPath.Segments[1] as KeySegment;
                    var selectedKeySegment = odataPath.Segments[3] as KeySegment;
                    if (navigationSegment == null || keySegment == null)
                    {
                        return null;
                    }

                    var parentEntityType = navigationSegment.NavigationProperty.DeclaringType as Microsoft.OData.Edm.IEdmEntityType;
                    var entityType = navigationSegment.NavigationProperty.ToEntityType();
                    controllerContext.RouteData.Values["navigation"] = navigationSegment.NavigationProperty.Name;
                    controllerContext.RouteData.Values[ODataRouteConstants.Key] = keySegment.Keys.First().Value;
                    controllerContext.RouteData.Values[ODataRouteConstants.RelatedKey] = selectedKeySegment.Keys.First().Value;
                    controllerContext.RouteData.Values["childBoName"] = entityType.Name;
                    controllerContext.RouteData.Values["parentBoName"] = parentEntityType.Name;
                    return "CreateSingleSelectedNavigation";
                }
            }

            //*********  For POST METHOD *********
            if (controllerContext.Request.Method == HttpMethod.Post && odataPath.Segments.Count > 0)
            {
                // POST fallback, reached only when no template above matched; the Count guard
                // ensures Last() has a segment. requestURIs splits the raw last URI segment at
                // '(', so requestURIs[0] is the name before any key: "Accounts(5)" gives
                // "Accounts". The data source name comes from the request's Properties bag and
                // stays empty when that entry is absent.
                var lastSegment = odataPath.Segments.Last();
                var requestURIs = controllerContext.Request.RequestUri.Segments.Last().Split('(');
                var odataDataSource = string.Empty;

                if (controllerContext.Request.Properties.ContainsKey("ODataDataSource"))
                {
                    odataDataSource = controllerContext.Request.Properties["ODataDataSource"].ToString();
                }

                // action without function parameter 
                if (lastSegment is Microsoft.OData.UriParser.EntitySetSegment)
                { 
                    // A POST straight to an entity set gets no action here and is left to other
                    // conventions.
                    return null;                
                }

                //execute Upsert action
                if (lastSegment as Microsoft.OData.UriParser.KeySegment != null)
                {
                    // The key literal itself picks the operation: POST to Something('Upsert')
                    // selects ExecuteUpsert. The three literal checks run in order Upsert,
                    // UpsertDetailed, EnableBioMetricAuthentication. Equals compares the key's
                    // object value, so only an exact, case-sensitive string matches. A key
                    // matching none goes on to the data-source test below.
                    if ((lastSegment as Microsoft.OData.UriParser.KeySegment).Keys.FirstOrDefault().Value.Equals("Upsert"))
                    {
                        return "ExecuteUpsert";
                    }
                }
                //execute UpsertDetailed action
                if (lastSegment as Microsoft.OData.UriParser.KeySegment != null)
                {
                    if ((lastSegment as Microsoft.OData.UriParser.KeySegment).Keys.FirstOrDefault().Value.Equals("UpsertDetailed"))
                    {
                        return "ExecuteUpsertDetailed";
                    }
                }
                //enable biometric subscription execution
                if (lastSegment as Microsoft.OData.UriParser.KeySegment != null)
                {
                    if ((lastSegment as Microsoft.OData.UriParser.KeySegment).Keys.FirstOrDefault().Value.Equals("EnableBioMetricAuthentication"))
                    {
                        return "EnableBioMetricAuthentication";
                    }
                }

                // execute SavedSearch, Record and ActionSet
                if (lastSegment is Microsoft.OData.UriParser.KeySegment &&
                    !string.IsNullOrEmpty(odataDataSource) && !requestURIs[0].ToLower().Equals(odataDataSource.ToLower() + "s"))
                {
                    // This branch is entered when the URI name is not the data source name plus
                    // "s", compared case-insensitively. With data source "Account",
                    // "Accounts('x')" skips it and "MySearch('x')" enters it. Only the exact name
                    // DraftUnifiedBusinessObject gets its own action; every other name runs as a
                    // saved search by definition.
                    if (requestURIs[0].Equals("DraftUnifiedBusinessObject"))
                    {
                        return "DraftUnifiedBusinessObject";
                    }
                    return "ExecuteSavedSearchByDef";
                }
                else
                {
                    // Catches all remaining POSTs: a last segment that is not a key, an empty data
                    // source, or a URI naming the data source's plural.
                    return "ExecuteQuickAction";
                }
            }

            //*********  For GET METHOD *********
            if (controllerContext.Request.Method == HttpMethod.Get && odataPath.Segments.Count > 0)
            {
                // GET fallback. The segment count is used below to reach the second-to-last URI
                // segment.
                var lastSegment = odataPath.Segments.Last();
                var segmentcount = controllerContext.Request.RequestUri.Segments.Count();
                var requestURIs = controllerContext.Request.RequestUri.Segments.Last().Split('(');
                var odataDataSource = controllerContext.Request.Properties["ODataDataSource"].ToString();

                // execute Named SavedSearch
                if (lastSegment is Microsoft.OData.UriParser.KeySegment && !requestURIs[0].ToLower().Equals(odataDataSource.ToLower() + "s"))
                {
                    // A key request whose URI name differs from the data source plural is treated
                    // as a named saved search. For example, "OpenCases('1')" stores "OpenCases" as
                    // savedSearchName.
                    controllerContext.RouteData.Values["savedSearchName"] = requestURIs[0];
                    return "ExecuteSavedSearch";
                }

                // pagination GET method
                var requestURI = controllerContext.Request.RequestUri.Segments[segmentcount - 2];
                // Uri.Segments keeps the trailing slash on every segment but the last, so
                // "BusinessObject/" is trimmed before the case-insensitive compare.
                // .../BusinessObject/Name?ActionId=3 then maps to ExecuteSavedSearch. Query starts
                // with '?', so ActionId matches only as the first query parameter.
                if (requestURI.EndsWith("/"))
                {
                    requestURI = requestURI.Remove(requestURI.Length - 1);
                }
                if (requestURI.ToLower().Equals("businessobject") &&
                    controllerContext.Request.RequestUri.Query.Contains("?ActionId="))
                {
                    return "ExecuteSavedSearch";
                }
            }

            //// *********  For DELETE METHOD *********            
            if (controllerContext.Request.Method == HttpMethod.Delete && odataPath.Segments.Count > 0)
            {
                // DELETE fallback. Only a key request whose URI name is "deletenotification", in
                // any letter case, maps to DeleteUserNotifications; every other delete reaches the
                // final null.
                var lastSegment = odataPath.Segments.Last();
                var requestURIs = controllerContext.Request.RequestUri.Segments.Last().Split('(');
                var odataDataSource = controllerContext.Request.Properties["ODataDataSource"].ToString();

                // delete UserNotifications
                if (lastSegment is Microsoft.OData.UriParser.KeySegment && requestURIs[0].ToLower().Equals("deletenotification"))
                {
                    return "DeleteUserNotifications";
                }
            }

            // No rule matched, so action selection is left to other registered conventions.
            return null;
        }

        public string SelectController(ODataPath odataPath, HttpRequestMessage request)
        {
            // The controller name comes from the raw URI, not the parsed OData path. The path is
            // used only to require that its first segment is an entity set. For
            // ".../odata/BusinessObject/Accounts('5')" the name is "BusinessObject".
            string controllerName = getControllerFromRequestURI(request.RequestUri.ToString());
            if (controllerName == null)
            {
                return null;
            }

            // Matching is case-insensitive, but the returned names have fixed casing. Any other
            // name returns null. The quickaction case uses break to reach the final null.
            switch (controllerName.ToLower())
            {
                case "businessobject":
                    if (odataPath.Segments.FirstOrDefault() is Microsoft.OData.UriParser.EntitySetSegment)
                        return "BusinessObject";
                    else
                        return null;
                case "mobiledevice":
                    {
                        if (odataPath.Segments.FirstOrDefault() is Microsoft.OData.UriParser.EntitySetSegment)
                            return "MobileDevice";                       
                        else
                            return null;
                    }
                case "quickaction":
                    if (odataPath.Segments.FirstOrDefault() is Microsoft.OData.UriParser.EntitySetSegment)
                        return "QuickAction";
                    break;  
            }
            return null;
        }

        /// <summary>
        /// This method fetch the controller from Request URI
        /// </summary>
        /// <param name="reqURI">The request URI</param>
        /// <returns></returns>
        public string getControllerFromRequestURI(string reqURI)
        {
            try
            {
                string[] arrURIs = reqURI.Split(new string[] { "odata/" }, StringSplitOptions.None);
                string controllerName = null;
                if (arrURIs.Length > 1)
                {
                    var URIs = arrURIs[1].Split('/');
                    if (URIs.Length != 0)
                    {
                        controllerName = URIs[0];
                    }
                }
                return controllerName;
            }
            catch (Exception)
            {
                // Any exception, such as a null reqURI failing in Split, becomes null, which
                // SelectController treats as no controller.
                return null;
            }
        }
    }
}
