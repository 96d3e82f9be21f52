/*
 * Turns the merged, cached notifications into what the web UI shows: an RSS syndication feed, a
 * popup model and a per-user history of seen notifications. Feed and popup both read through
 * GetBRADALINNotifications, which keeps only items active at the current UTC time, so both see the
 * same set. Feed items have HTML tags stripped from subject and message and get one category,
 * Maintenance or Release. GetEmptyBRADALINFeed logs a given exception and returns a feed with a
 * single error item. The history insert treats an existing row as success, giving insert-or-keep
 * behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using CentralConfig.Contract;
using ServiceManager.Service.Common;
using CentralConfig;
using System.ServiceModel.Syndication;
using System.Text.RegularExpressions;
using ServiceManager.Logging;
using DataLayer;
using ProactiveServicesAccelerator.Scripts;
using SaaS.WebUI.Context;
using HEAT.SelfService.Models.Application;

namespace SaaS.WebUI.src
{
    public static partial class NotificationController
    {
        private static readonly LogAccess _logger = new LogAccess();
        /// <summary>
        /// Removes every substring from a '&lt;' to the next '&gt;' and then turns "&amp;nbsp;"
        /// into a space; for example "&lt;b&gt;Hi&lt;/b&gt;&amp;nbsp;there" becomes "Hi there".
        /// Null and empty input are returned unchanged.
        /// </summary>
        private static string StripHTMLTags(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                return Regex.Replace(message, "<[^>]*>", string.Empty).Replace("&nbsp;", " ");
            }
            return message;
        }

        /// <summary>
        /// method to create Syndications which will be used display RSS Feeds
        /// </summary>
        /// <param name="context">session context used to load the notifications</param>
        /// <returns>returns feed items</returns>
        private static IEnumerable<SyndicationItem> GetFeeds(DataLayer.ISessionContext context)
        {
            var notifications = GetBRADALINNotifications(context);
            var feedItems = new List<SyndicationItem>();
            var maintenanceCategory = new SyndicationCategory(MaintenanceTypeDetails.Maintenance.ToString());
            var releaseCategory = new SyndicationCategory(MaintenanceTypeDetails.Release.ToString());
            foreach (BRADALINNotificationItem bradalinNotificationItem in notifications)
            {
                var feed = new SyndicationItem
                {
                    Title = new TextSyndicationContent(StripHTMLTags(bradalinNotificationItem.Subject)),
                    Summary = new TextSyndicationContent(StripHTMLTags(bradalinNotificationItem.Message)),
                    Content = new TextSyndicationContent(StripHTMLTags(bradalinNotificationItem.Message)),
                    Id = bradalinNotificationItem.RecId,
                    PublishDate = bradalinNotificationItem.NotificationCreatedDate
                };
                // Only an exact string match with Maintenance gives the Maintenance category, and
                // every other notification type is filed under Release. Both category objects are
                // created once per call and shared by all items.
                feed.Categories.Add(bradalinNotificationItem.TypeOfNotification.ToString() == MaintenanceTypeDetails.Maintenance.ToString() ? maintenanceCategory : releaseCategory);
                feedItems.Add(feed);
            }
            return feedItems;
        }

        /// <summary>
        /// method to return SyndicationFeed for Interaction Page
        /// </summary>
        /// <param name="context">session context used to load the notifications</param>
        /// <returns>returns SyndicationFeed</returns>
        public static SyndicationFeed GetBRADALINFeed(DataLayer.ISessionContext context)
        {
            // Both categories are added at feed level whichever ones the items use.
            var myFeed = new SyndicationFeed("BRADALIN Notification Feed", "BRADALIN Notification Feed for Maintenance and Release", new Uri("http://www.notificationfeed.example"));
            var maintenanceCategory = new SyndicationCategory(MaintenanceTypeDetails.Maintenance.ToString());
            var releaseCategory = new SyndicationCategory(MaintenanceTypeDetails.Release.ToString());
            myFeed.Categories.Add(maintenanceCategory);
            myFeed.Categories.Add(releaseCategory);
            myFeed.Items = GetFeeds(context);
            return myFeed;
        }

        private static IEnumerable<SyndicationItem> GetEmptyFeeds(Exception ex)
        {
            Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(HttpContext.Current);
            _logger.LogError(httpContext, ex, "Failed to load BRADALINNotification RSS Feed");

            var feedItems = new List<SyndicationItem>();
            // The single placeholder item gets a fresh GUID as Id and the current UTC time, so
            // each error feed appears as a new entry.
            var feed = new SyndicationItem
            {   
                Title = new TextSyndicationContent("Error Feed"),
                Summary = new TextSyndicationContent("There are some exception while retrieving the feeds.Please contact Administrator"),
                Content = new TextSyndicationContent("There are some exception while retrieving the feeds.Please contact Administrator"),
                Id = Guid.NewGuid().ToString() ,
                PublishDate = DateTime.UtcNow
            };
            feedItems.Add(feed);
            return feedItems;
        }
        public static SyndicationFeed GetEmptyBRADALINFeed(Exception ex)
        {
            var myFeed = new SyndicationFeed("BRADALIN Notification Feed", "BRADALIN Notification Feed for Maintenance and Release", new Uri("http://www.notificationfeed.example"));
            myFeed.Items = GetEmptyFeeds(ex);
            return myFeed;
        }

        /// <summary>
        /// method to get the list of BRADALINNotifications that have started and not yet expired
        /// </summary>
        /// <returns>returns list of BRADALIN Notifications</returns>
        public static List<BRADALINNotificationItem> GetBRADALINNotifications(DataLayer.ISessionContext context)
        {
            // Both bounds are inclusive and compared in UTC: an item running from 10:00 to 12:00
            // is returned at exactly 12:00 but not a tick later. DateTime.UtcNow is read anew for
            // each comparison.
            return BRADALINNotificationCache.GetNotificationFromCache(context)
            .Where(item => item.Startdate <= DateTime.UtcNow && item.Enddate >= DateTime.UtcNow).ToList();            
        }

        /// <summary>
        /// To get the BRADALIN Notification to popup.
        /// </summary>
        /// <returns>Returns notification </returns>
        public static BRADALINNotification GetNotificationPopup(DataLayer.ISessionContext context,bool userHistory)
        {
            
            var notification = GetBRADALINNotifications(context);
            // With nothing active, a model whose lists are all null is returned and
            // ProcessNotificationItems is not called.
            if (notification == null || notification.Count == 0)
            {
                return new BRADALINNotification();
            }

            return ProcessNotificationItems(context, notification, userHistory);
        }

        #region Refactor

        internal static void ReloadBRADALINNotificationCache(DataLayer.ISessionContext session)
        {
            BRADALINNotificationCache.ReloadBRADALINNotificationCache(session);
        }
        internal static void ReloadBRADALINNotificationCache()
        {
            BRADALINNotificationCache.ReloadBRADALINNotificationCache();
        }
        #endregion

        /// <summary>
        /// method to Update or Insert BRADALIN Notification history
        /// </summary>
        /// <param name="type">type of maintenance, i.e. maintenance and release</param>
        /// <param name="recId">recId of the notification to be updated or inserted</param>
        internal static void UpdateUserBRADALINNotification(string type, string recId, DataLayer.ISessionContext context)
        {
            // The history row is keyed on the session's login ID.
            string userId = context.LoginID();
            using (Connection connection = new Connection(context))
            {
                Insert command = new Insert("Bradalin_ops_User_BRADALINNotificationHistory");
                command.SetValue("UserId", userId);
                command.SetValue("BRADALINNotificationType", type);
                command.SetValue("BRADALINNotificationId", recId);
                command.SetValue("CreatedDateTime", DateTime.UtcNow);
                command.Connection = connection;
                command.IsCallerHandlingSqlConstraintExceptions = true;
                // A duplicate key or other constraint violation leaves the existing row and its
                // CreatedDateTime as they are, and the caller sees no error.
                try
                {
                    command.Execute();
                }
                catch (DuplicateKeyException)
                {
                    // Ignore, since the reason of the exception is to emulate the "upsert" behaviour.
                }
                catch (ConstraintViolationException)
                {
                    // Ignore, since the reason of the exception is to emulate the "upsert" behaviour.
                }
                catch (NullValueException exc)
                {
                    // A missing required value is logged with the session's logging info and
                    // rethrown to the caller.
                    _logger.LogError(context.GetLoggingInfo(), exc);
                    throw;
                }
            }
        }
    }
}
