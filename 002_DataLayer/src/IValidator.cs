/*
 * Runs validation against a session and connection, returns message logs, and reports progress
 * through an event.
 */
using System.Collections.Generic;

namespace DataLayer
{
	public interface IValidator
	{
		List<MessageLog> Validate(ValidatorParams validatorParams, ISessionContext sessionContext, IConnection connection);

        event UpdateMetadataValidatorRunProgressDelegate UpdateProgress;
    }
}
