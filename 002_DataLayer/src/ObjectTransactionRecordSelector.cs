/*
 * Resolves a selector against the record an ObjectReference points to, using an IRecordLocator
 * that finds the record and caches resolvers. The two convenience constructors build that locator
 * either against a database connection or against an ObjectTransaction. Both wrap the this, other
 * and outer resolvers in CompositeQualifiedResolver and pre-load them into a new dictionary cache.
 * GetValue then looks the record up through the locator, guards against recursive evaluation and
 * reads the field from the record's resolver.
 */
using System;
using DataLayer.AbsoluteReferences;

namespace DataLayer
{
    public class ObjectTransactionRecordSelector:ISelectionResolver, ICachedObjectReferenceResolver
    {
        private readonly IRecordLocator recordLocator;

        public ObjectTransactionRecordSelector(IRecordLocator recordLocator)
        {
            this.recordLocator = recordLocator;
        }

        public ObjectTransactionRecordSelector(ISessionContext sessionContext, IConnection connection, IFieldResolver thisObject, IFieldResolver otherObject, IFieldResolver outerObject) :
            this(CreateDatabaseLocator(sessionContext, connection, thisObject, otherObject, outerObject))
        {
        }

        public ObjectTransactionRecordSelector(ObjectTransaction transaction, IFieldResolver thisObject, IFieldResolver otherObject, IFieldResolver outerObject)
            : this(CreateObjectTransactionLocator(transaction,  thisObject, otherObject, outerObject))
        {
        }

        /// <summary>
        /// containerValue must be an ObjectReference; anything else, including null, throws before
        /// the locator is consulted, and a record the locator cannot return is reported using the
        /// reference's text.
        /// </summary>
        public object GetValue(object containerValue, string selector, ISelectorQualifier qualifier, ExpressionEvals expressionEvals)
        {
            var reference = containerValue as ObjectReference;
            if (reference == null)
            {
                throw new ArgumentNullException("Object reference expected.");
            }

            var record = recordLocator.GetRecord(reference, qualifier);
            if (record == null)
            {
                throw new ArgumentException(string.Format("Unable to find record: {0}", reference.ToString()));
            }

            // Runs before the field is read, so a selector that leads back to the same table and
            // selector is stopped; expressionEvals is passed by ref, and the updated value goes on
            // to the record.
            ExpressionEval.CheckForInfiniteRecursion(ref expressionEvals, record.TableKey, selector);
            return record.GetValue(selector, qualifier, expressionEvals);
        }

        /// <summary>
        /// Adds to whatever caching strategy the locator holds, under the given reference and,
        /// through AddItemToCache, under the resolver's own reference too.
        /// </summary>
        void ICachedObjectReferenceResolver.AddReference(ObjectReference reference, IQualifiedFieldResolver resolver)
        {
            AddItemToCache(recordLocator.CachingStrategy, reference, resolver);
        }

        /// <summary>
        /// Internal, unlike the transaction factory, so other code in the assembly can build a
        /// database-backed locator with the standard items already cached.
        /// </summary>
        internal static IRecordLocator CreateDatabaseLocator(ISessionContext sessionContext, IConnection connection, IFieldResolver thisObject, IFieldResolver otherObject, IFieldResolver outerObject)
        {
            var compThisObject = CompositeQualifiedResolver.Create(thisObject, null, connection, sessionContext);
            var compOtherObject = CompositeQualifiedResolver.Create(otherObject, null, connection, sessionContext);
            var compOuterObject = CompositeQualifiedResolver.Create(outerObject, null, connection, sessionContext);

            return InitializeRecordLocator(new RecordLocator(new DatabaseResolverProvider(connection, sessionContext)), compThisObject, compOtherObject, compOuterObject);
        }

        private static IRecordLocator CreateObjectTransactionLocator(ObjectTransaction transaction, IFieldResolver thisObject, IFieldResolver otherObject, IFieldResolver outerObject)
        {
            var compThisObject = CompositeQualifiedResolver.Create(thisObject, null, transaction.GetConnection(), transaction.SessionContext);
            var compOtherObject = CompositeQualifiedResolver.Create(otherObject, null, transaction.GetConnection(), transaction.SessionContext);
            var compOuterObject = CompositeQualifiedResolver.Create(outerObject, null, transaction.GetConnection(), transaction.SessionContext);

            return InitializeRecordLocator(new RecordLocator(new ObjectTransactionResolverProvider(transaction)), compThisObject, compOtherObject, compOuterObject);
        }

        /// <summary>
        /// Each locator built here starts with a fresh cache, so cached resolvers are not shared
        /// between selectors built this way.
        /// </summary>
        private static RecordLocator InitializeRecordLocator(RecordLocator locator, IQualifiedFieldResolver thisObject, IQualifiedFieldResolver otherObject, IQualifiedFieldResolver outerObject)
        {
            locator.CachingStrategy = new DictionaryCachingStrategy<ObjectReference, IQualifiedFieldResolver>();
            AddStandardItems(locator.CachingStrategy, thisObject, otherObject, outerObject);
            return locator;
        }

        /// <summary>
        /// Only non-null resolvers are cached, each under its well-known reference: ThisObject,
        /// OtherObject or OuterObject.
        /// </summary>
        private static void AddStandardItems(CachingStrategy<ObjectReference, IQualifiedFieldResolver> strategy, IQualifiedFieldResolver thisObject, IQualifiedFieldResolver otherObject, IQualifiedFieldResolver outerObject)
        {
            if (thisObject != null)
            {
                AddItemToCache(strategy, ObjectReference.ThisObject, thisObject);
            }

            if (otherObject != null)
            {
                AddItemToCache(strategy, ObjectReference.OtherObject, otherObject);
            }

            if (outerObject != null)
            {
                AddItemToCache(strategy, ObjectReference.OuterObject, outerObject);
            }
        }

        /// <summary>
        /// A resolver that also provides its own ObjectReference is stored a second time under that
        /// reference when it is not empty. A lookup by the record's own table and id then finds the
        /// same resolver as the well-known key; for example, a resolver whose reference is table
        /// Orders, id 5, answers both ThisObject and that Orders reference.
        /// </summary>
        private static void AddItemToCache(CachingStrategy<ObjectReference, IQualifiedFieldResolver> strategy, ObjectReference reference, IQualifiedFieldResolver resolver)
        {
            strategy.AddItem(reference, resolver);
            var refProvider = resolver as IObjectReferenceProvider;
            if (refProvider != null && !CompositeQualifiedResolver.IsEmptyReference(refProvider.ObjectReference))
            {
                strategy.AddItem(refProvider.ObjectReference, resolver);
            }
        }
    }
}
