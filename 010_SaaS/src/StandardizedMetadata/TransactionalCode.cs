/*
 * Codes that classify the outcome of a transactional operation; their names are stored as strings
 * on exceptions and results.
 */
namespace SaaS.StandardizedMetadata
{
    public enum TransactionalCode
    {
        None = 0,
        NotFound,
        AlreadyExistsError,
        MetaDataExists,
        BusinessObjectDoesNotExist,
        BusinessRuleViolation,
        OperationNotPermitted,
        TransientSqlError,
        VerifyInternalState,
        Error_0_054
    }
}
