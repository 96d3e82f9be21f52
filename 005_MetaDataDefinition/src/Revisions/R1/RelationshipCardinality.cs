/*
 * Cardinality values for the ends of a relationship; each name is a distinct value, so OneToOne,
 * OneOne and One_One are not equal.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum RelationshipCardinality
	{
		ExactlyOne,
		Has,
		Many,
		ManyToMany,
		ManyToOne,
		ManyValues,
		NoCardinality,
		One,
		OneOne,
		OneToMany,
		OneToOne,
		One_One,
		ReferenceCollection,
		Zero,
		ZeroOne,
		ZeroOrOne
	}
}
