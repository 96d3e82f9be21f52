/*
 * Concurrent-session limits per kind of user. Empty returns a new instance on every call, with all
 * three limits at 0.
 */
namespace DataLayer.Security
{
	public class ConcurrentSessionConfiguration
	{
		public static ConcurrentSessionConfiguration Empty
		{
			get { return new ConcurrentSessionConfiguration(); }
		}

		public int ConcSessionNamedUser { get; set; }

		public int ConcSessionPrivilegedUser { get; set; }

		public int ConcSessionNonPrivilegedUser { get; set; }
	}
}
