/*
 * Exposes social feed and group operations as web methods that script on the browser side can
 * call. Every method calls SessionAssert first, then passes the request along with
 * this.SessionContext to FeedController, GroupController or FeedHelper and returns that result
 * unchanged. The service keeps no state of its own between calls. Text typed by users is processed
 * before it is passed on: group names and descriptions are HTML-encoded, and feed messages go
 * through HtmlHelper.SanitizeHtmlIfAny.
 */
using System;
using System.Collections.Generic;
using System.Web.Security.AntiXss;
using System.Web.Services;
using System.Web.Script.Services;
using DataLayer;
using DataLayer.Html;

using HEAT.ServiceHelpers.SocialIT;
using DataLayer.Cache.Implementation;
using SaaS.WebUI.Services;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.SocialIT.Services
{
    /// <summary>
    /// [ScriptService] lets the methods be called from script through the ASP.NET AJAX JSON
    /// protocol, and the binding declares WS-I Basic Profile 1.1 conformance for SOAP callers.
    /// </summary>
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [ScriptService]
    public class FeedsService : AppWebService
    {
        /// <summary>
        /// The parameterless constructor is what the web service runtime uses to create the
        /// instance; the other overload hands an explicit HttpContext to AppWebService.
        /// </summary>
        public FeedsService()
        {

        }

        public FeedsService(HttpContext httpContext) : base(httpContext)
        {

        }

        [WebMethod(Description = "Returns dictionary with all workspace settings we don't know yet")]
        public Dictionary<string, object> GetWorkspaceData()
        {
            // SessionAssert comes before any other work in each method, so if it throws, the
            // controller is never reached.
            SessionAssert();
            return FeedController.GetWorkspaceData(this.SessionContext);
        }

        [WebMethod(Description = "Join a group")]
        public Group JoinGroup(string groupId, string userId)
        {
            SessionAssert();
            return GroupController.JoinGroup(this.SessionContext, groupId, userId);
        }

        [WebMethod(Description = "Leave a group")]
        public Group LeaveGroup(string groupId, string userId)
        {
            SessionAssert();
            return GroupController.LeaveGroup(this.SessionContext, groupId, userId);
        }

        [WebMethod(Description = "Create a group")]
        public Group CreateGroup(string groupName, string description, string ownerId)
        {
            SessionAssert();
            // HtmlEncode with true uses named entities where they exist, so GroupController gets
            // encoded text rather than raw input; ownerId goes through unencoded.
            return GroupController.InsertGroup(this.SessionContext, AntiXssEncoder.HtmlEncode(groupName, true), AntiXssEncoder.HtmlEncode(description, true), ownerId, false);
        }

        [WebMethod(Description = "Update a group")]
        public Group UpdateGroup(string groupId, string groupName, string description, string ownerId)
        {
            SessionAssert();
            // Update follows the same encoding as create, so names set either way are encoded
            // alike; groupId is passed unencoded.
            return GroupController.UpdateGroup(this.SessionContext, groupId, AntiXssEncoder.HtmlEncode(groupName, true), AntiXssEncoder.HtmlEncode(description, true), ownerId, false);
        }

        [WebMethod(Description = "Returns list of groups")]
        public List<Group> GetGroups(GroupFilter filter)
        {
            SessionAssert();
            // A missing filter is rejected with ApplicationException before GroupController is
            // called.
            if (filter == null)
                throw new System.ApplicationException("Filter must be defined");

            return GroupController.GetGroups(this.SessionContext, filter);
        }

        [WebMethod(Description = "Returns list of members for a group")]
        public List<ProfileForSocial> GetGroupMemberships(string groupId)
        {
            SessionAssert();
            return GroupController.GetMemberships(this.SessionContext, groupId);
        }

        [WebMethod(Description = "Returns list of first level feeds")]
        public GetAllParentFeedsResult GetAllParentFeeds(int? desiredCount, DateTime? before, DateTime? after, FeedFilter filter)
        {
            SessionAssert();
            // This is the same null-filter rule as GetGroups; desiredCount, before and after stay
            // nullable and are passed through unchanged.
            if (filter == null)
                throw new System.ApplicationException("Filter must be defined");

            return FeedController.GetParentFeedsByFilter(this.SessionContext, desiredCount, before, after, filter);
        }

        [WebMethod(Description = "Returns list of conversations for chat zone")]
        public List<Feed> RestoreChatZone(List<string> ids)
        {
            SessionAssert();
            return FeedController.RestoreChatZone(this.SessionContext, ids);
        }


        [WebMethod(Description = "Returns list of comments for a feed")]
        public List<Feed> GetComments(string parentId, int? desiredCount, bool? before, DateTime? dt)
        {
            SessionAssert();
            // Here before is a bool and dt carries the date, unlike GetAllParentFeeds, where
            // before and after are both dates.
            return FeedHelper.GetChildFeedsByParentId(this.SessionContext, desiredCount, before, dt, parentId, true);
        }

        [WebMethod(Description = "Adds a feed or a comment")]
        public Feed AddFeed(string message, string parentRecId, string visibility, string clientId)
        {
            SessionAssert();
            // The message is sanitized before insertion, and UpdateFeed makes the same call, so
            // edited text passes the same filter as new text.
            message = HtmlHelper.SanitizeHtmlIfAny(message);
            return FeedController.InsertFeed(this.SessionContext, message, parentRecId, clientId, visibility);
        }

        [WebMethod(Description = "Updates a feed or a comment")]
        public Feed UpdateFeed(string recId, string message, string clientId)
        {
            SessionAssert();
            message = HtmlHelper.SanitizeHtmlIfAny(message);
            return FeedController.UpdateFeed(this.SessionContext, recId, message, clientId);
        }

        [WebMethod(Description = "Deletes a feed or a comment")]
        public Feed DeleteFeed(string recId, string clientId)
        {
            SessionAssert();
            // clientId is forwarded as given, as it is in AddFeed, UpdateFeed,
            // ExtendFeedVisibility and NotifyFeedUpdate.
            return FeedController.DeleteFeed(this.SessionContext, recId, clientId);
        }

        [WebMethod(Description = "Extends visibility of a conversation")]
        public Feed ExtendFeedVisibility(string recId, string addedUsers, string clientId)
        {
            SessionAssert();
            // addedUsers arrives as one string and is forwarded without any parsing or encoding
            // here.
            return FeedController.ExtendFeedVisibility(this.SessionContext, recId, addedUsers, clientId);
        }

        [WebMethod(Description = "Get Profile")]
        public ProfileForSocial GetProfileForSocial()
        {
            SessionAssert();
            return FeedController.GetProfileForSocial(this.SessionContext);
        }
        

        [WebMethod(Description = "Notify server that some feed should be updated on each client")]
        public void NotifyFeedUpdate(string recId, string clientId)
        {
            SessionAssert();
            // This has no return value, so the caller learns of a failure only through an
            // exception.
            FeedController.NotifyFeedUpdate(this.SessionContext, recId, clientId);
        }

        [WebMethod(Description = "Web method")]
        public void SaveStateOption(string optionName, string optionValue)
        {
            SessionAssert();
            // optionName and optionValue are forwarded with no validation or encoding here.
            FeedController.SaveStateOption(this.SessionContext, optionName, optionValue);
        }

        [WebMethod(Description = "Web method")]
        public string UpdateUserPicture(string storageId)
        {
            SessionAssert();
            // Returns whatever string FeedController produces for storageId.
            return FeedController.UpdateUserPicture(this.SessionContext, storageId);
        }        
    }
}
