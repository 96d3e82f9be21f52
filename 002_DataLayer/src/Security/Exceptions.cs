/*
 * Defines two authentication exceptions: one for a disabled user, whose message combines the user
 * name with a separately formatted phrase, and one for an expired biometric token, which carries a
 * message supplied by the caller.
 */
using System;
using DataLayer;
using ServiceManager.ExceptionHandling;

namespace DataLayer.Security
{
	[Serializable]
	public class AuthentificationUserDisabledException : Exception
	{
		public AuthentificationUserDisabledException(string userName)
			: base(FormatErrMsg(userName))
		{
		}

		private static string FormatErrMsg(string userName)
		{
			const string fmtStr = "User \"{0}\" {1}";
			var args = new[] { userName, IS_CURRENTLY_DISABLED };

			return S._S(fmtStr, args);
		}

        public static string IS_CURRENTLY_DISABLED 
        {
            get { return S._S("is currently disabled"); }
        }

        /// <summary>
        /// A standalone sentence for use where no user name is available; the constructor does not
        /// use it.
        /// </summary>
        public static string USER_IS_CURRENTLY_DISABLED
        {
            get { return S._S("User is currently disabled"); }
        }
	}

    public class BioMetricTokenExpiredException : Exception
    {
        public BioMetricTokenExpiredException(string message) : base(message)
	            {
	            }
	                    }
}
