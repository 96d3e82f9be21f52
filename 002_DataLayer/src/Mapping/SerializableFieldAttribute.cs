/*
 * Marks public fields that BusinessObject serializes without a BOFieldAttribute.
 */
namespace DataLayer.Mapping{
	using System;
    
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializableFieldAttribute: Attribute
    {
    }
}
