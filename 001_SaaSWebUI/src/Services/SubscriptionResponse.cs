/*
 * Result object returned by the subscription operations, holding a result code, a message, extra
 * detail and an expiration value. The fields start as Success, empty strings and 1, so callers set
 * only what changes.
 */
using System;

namespace SaaS.WebUI.Services
{
    public class SubscriptionResponse
    {
        private SubscriptionResponseCodes resultCode = SubscriptionResponseCodes.Success;

        public SubscriptionResponseCodes ResultCode
        {
            get { return this.resultCode; }
            set { this.resultCode = value; }
        }

        private string extraInfo = string.Empty;

        public string ExtraInfo
        {
            get { return this.extraInfo; }
            set { this.extraInfo = value; }
        }

        private string resultMsg = String.Empty;

        public string ResultMsg
        {
            get { return this.resultMsg; }
            set { this.resultMsg = value; }
        }

        /// <summary>
        /// Stays 1 unless set, as Refresh does with the configured period on success.
        /// </summary>
        private int expires = 1;

        public int Expires
        {
            get { return expires; }
            set { expires = value; }
        }

        public SubscriptionResponse() { }

        /// <summary>
        /// Note the parameter order: extraInfo comes before resultMsg.
        /// </summary>
        public SubscriptionResponse(SubscriptionResponseCodes resultCode, string extraInfo, string resultMsg, int expires)
        {
            this.resultCode = resultCode;
            this.resultMsg = resultMsg;
            this.expires = expires;
            this.extraInfo = extraInfo;
        }

    }
}
