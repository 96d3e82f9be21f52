using System.Security.Principal;

namespace DataLayer
{
    /// <summary>
    /// Provides an instance of data layer connection for a session context.
    /// </summary>
    public interface IConnectionFactory
    {
        /// <summary>
        ///     Create connection for the specified session context.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        IConnection CreateConnection(ISessionContext context);
    }
}
