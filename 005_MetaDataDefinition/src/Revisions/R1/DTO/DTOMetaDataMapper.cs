/*
 * Single shared mapper between metadata types. Null maps to null, and a source whose runtime type
 * is exactly TDestination is returned itself. Anything else, subclasses included, is copied
 * through JSON serialization into a new object.
 */
using System;
using JsonReadWrite;

namespace MetaDataDefinition.Revisions.R1.DTO
{
	public sealed class DTOMetaDataMapper
	{
		private static readonly DTOMetaDataMapper _instance = new DTOMetaDataMapper();

		private DTOMetaDataMapper()
		{
		}

		public static DTOMetaDataMapper Instance => _instance;

		public TDestination Map<TSource, TDestination>(TSource source)
			where TDestination : class
		{
			if (source == null)
				return null;

			var destination = source as TDestination;
			if (destination != null && destination.GetType() == typeof(TDestination))
				return destination;

			return JsonObject.JsonToObject<TDestination>(JsonObject.ObjectToJson(source));
		}
	}
}
