/*
 * Names the metadata object a class maps to, which BusinessObject reads as ObjectRef.
 */
using System;

namespace DataLayer.Mapping
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BusinessObjectAttribute : Attribute
    {
        public string ObjectRef { get; private set; }

        public BusinessObjectAttribute(string objectRef = null)
        {
            ObjectRef = objectRef;
        }
    }
}
