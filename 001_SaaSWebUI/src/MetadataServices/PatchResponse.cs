/*
 * Serializable patch outcome: errors and warnings default to empty arrays rather than null, plus
 * an applied flag and an authorization status.
 */
using System;
using SaaS.WebUI.Extensions;

namespace SaaS.WebUI.MetadataServices
{
    [Serializable]
    public class PatchResponse
    {
        public string[] Errors { get; set; } = new string[0];

        public string[] Warnings { get; set; } = new string[0];

        public bool Applied { get; set; }

        public HttpAuthStatus Status { get; set; }
    }
}
