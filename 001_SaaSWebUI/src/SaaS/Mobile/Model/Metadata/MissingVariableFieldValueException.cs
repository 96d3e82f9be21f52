/*
 * Exception type that carries only a caller-supplied message.
 */
using System;

namespace SaaS.Mobile.Model.Metadata
{
    public class MissingVariableFieldValueException : Exception
    {
        public MissingVariableFieldValueException(string message) : base(message)
        {
        }
    }
}
