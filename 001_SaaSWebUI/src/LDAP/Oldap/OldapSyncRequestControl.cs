/*
 * Request control for OpenLDAP synchronization that holds a sync mode and a cookie and builds its
 * BER value on demand, instead of using a value given to the base constructor.
 */
using System.DirectoryServices.Protocols;

namespace SaaS.WebUI.LDAP.Oldap
{
    public class OldapSyncRequestControl : SyncRequestControl
    {
        /// <summary>
        /// Starts with no cookie and mode -1; the base gets a null value because GetValue is
        /// overridden.
        /// </summary>
        public OldapSyncRequestControl() : base("1.3.6.1.4.1.4203.1.9.1.1", null, true, true)
        {
            this.syncCookie = null;
            this.syncMode = -1;
        }

        public OldapSyncRequestControl(byte[] syncCookie, int syncMode) : this()
        {
            this.syncCookie = syncCookie;
            this.syncMode = syncMode;
        }

        public override byte[] GetValue()
        {
            object[] controlParams = { syncMode, syncCookie };

            // Encodes a BER sequence of the integer mode followed by the cookie as an octet
            // string; a null result becomes an empty array.
            byte[] requestValue = BerConverter.Encode("{io}", controlParams);

            if (requestValue == null)
            {
                return new byte[0];
            }

            byte[] value = new byte[requestValue.Length];
            for (int i = 0; i < requestValue.Length; i++)
            {
                value[i] = requestValue[i];
            }

            return value;
        }

        public override byte[] Cookie
        {
            get
            {
                // Returns a copy, so callers cannot change the stored cookie through the returned
                // array; with no cookie it returns an empty array.
                if (syncCookie == null)
                {
                    return new byte[0];
                }
                byte[] value = new byte[syncCookie.Length];

                for (int i = 0; i < syncCookie.Length; i++)
                {
                    value[i] = syncCookie[i];
                }

                return value;
            }

            set
            {
                syncCookie = value;
            }
        }

        private byte[] syncCookie;
        private int syncMode;

    }
}
