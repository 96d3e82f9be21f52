using System.Threading.Tasks;

namespace DataLayer
{
    /// <summary>
    /// A Db command that doesn't return data. A base class for low-level operator-oriented command. Defines common interface for all commands that either changes data in the database or changes mode or state of the database
    /// </summary>
    /// <remarks>
    /// Common interface among commands have to include at least Execute() to be called, PrimaryTableName property to get the name of the object of operationand, because this class is inherited from item.
    /// </remarks>
    public abstract class CommandNonQuery : Command
    {
        /// <summary>
        /// Execute command immediately after setting all parameters
        /// </summary>
        public virtual int Execute()
        {
            return ExecuteCommand();
        }

        /// <summary>
        /// Get name of a data table to which operation applies
        /// </summary>
        public override string PrimaryTableName { get { return string.Empty; } }

        /// <summary>
        /// Execute command immediately after setting all parameters, asynchronously.
        /// </summary>
        public virtual async Task<int> ExecuteAsync()
        {
            return await ExecuteCommandAsync();
        }
    }
}
