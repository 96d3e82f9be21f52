/*
 * Marks an identifier member and stores its id column name, defaulting to "RecId", which
 * GetIDFieldName returns.
 */
using System;

namespace DataLayer.Mapping
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class BusinessObjectIdAttribute : Attribute
    {
        private readonly String _mName;

        public BusinessObjectIdAttribute(string strName = "RecId") {
            _mName = strName;
        }

        public String GetIDFieldName()
        {
            return _mName;
        }
    }
}
