/*
 * Exception for feature-flag errors, built from an ExceptionMessage given to its base.
 */
using SaaS.Shared;
using SaaS.Exceptions;

namespace DataLayer.Features
{
    public class FeatureFlagException : ExceptionBase
    {
        public FeatureFlagException(ExceptionMessage message) : base(message)
        {
        }
    }
}
