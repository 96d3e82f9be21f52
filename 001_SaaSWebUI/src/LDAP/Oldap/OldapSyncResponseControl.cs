/*
 * Reads the cookie from an OpenLDAP sync-done or sync-info response control, decoding the BER
 * value in the constructor and exposing it through Cookie. MoreData is false in every case, and
 * controls of any other type keep a null cookie.
 */
using System;
using System.DirectoryServices.Protocols;

namespace SaaS.WebUI.LDAP.Oldap
{
    public sealed class OldapSyncResponseControl : SyncResponseControl
    {
        /// <summary>
        /// OldapLdapManager also uses these type strings to find this control among a reply's
        /// controls.
        /// </summary>
        public const string ControlOIDSyncState = "1.3.6.1.4.1.4203.1.9.1.2";
        public const string ControlOIDSyncDone = "1.3.6.1.4.1.4203.1.9.1.3";
        public const string ControlOIDSyncInfoMessage = "1.3.6.1.4.1.4203.1.9.1.4";

        private byte[] cookie;
        private bool moreData;

        public override byte[] Cookie
        {
            get
            {
                return cookie;
            }
        }

        public override bool MoreData
        {
            get
            {
                return moreData;
            }
        }

        public OldapSyncResponseControl(DirectoryControl control) : base(control.Type, control.GetValue(), control.IsCritical, control.ServerSide)
        {
            if (control == null)
            {
                throw new ArgumentNullException("control", "Oldap sync response control is null.");
            }

            if (Type == ControlOIDSyncDone)
            {
                // The length of a DirSyncDone control with empty cookie is 5
                if (this.GetValue().Length <= 5)
                {
                    this.cookie = null;
                    this.moreData = false;
                }
                else
                {
                    // The first decoded element, an octet string, becomes the cookie.
                    object[] objs = BerConverter.Decode("{Ob}", GetValue());
                    this.moreData = false;
                    this.cookie = (byte[])objs[0];
                }
                return;
            }

            if (Type == ControlOIDSyncInfoMessage)
            {
                // For an info message the first decoded element likewise becomes the cookie.
                object[] objs = BerConverter.Decode("{oi}", GetValue());
                this.moreData = false;
                this.cookie = (byte[])objs[0];
                return;
            }
        }
    }
}
