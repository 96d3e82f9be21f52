/*
 * Class-only marker attribute, applied at most once and not passed to subclasses.
 */
using System;

namespace MetaDataDefinition.Revisions.R1
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class LanguagePackIndependent : Attribute
	{
	}
}
