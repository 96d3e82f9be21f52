/*
 * Wraps a field resolver so that Current, Original, Neutral and Language reads can be answered
 * even where the wrapped resolver cannot answer them. When it cannot, the wrapper reads through
 * resolvers built for the same record, or for a related validation record, by a provider. Create
 * decides whether wrapping is needed at all. GetValue first tries the wrapped resolver. For
 * validated fields it then follows either the stored id or the neutral store value to the
 * validation table and reads its display field. Otherwise it reads through a cached substitute for
 * the record itself.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using DataLayer.Expressions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.AbsoluteReferences
{
    /// <summary>
    /// Keeps the record reference, the wrapped resolver and the substitute provider given at
    /// construction. The only state built later is the cached substitute resolver.
    /// </summary>
    public class CompositeQualifiedResolver: IQualifiedFieldResolver
    {
        private IFieldResolver originalResolver;

        /// <summary>
        /// Provider of FieldResolvers that represents the same database record by other ObjectReference
        /// </summary>
        private IQualifiedFieldResolverProvider substituteProvider;
        /// <summary>
        /// Created on the first fallback read and reused afterwards. It is built with the first
        /// call's qualifier, and later calls with other qualifiers reuse that same instance.
        /// </summary>
        private IQualifiedFieldResolver mainSubstituteResolver;
        /// <summary>
        /// May be null when no usable reference was found. Then only Neutral and Current reads are
        /// served, and only from the wrapped resolver.
        /// </summary>
        private ObjectReference reference;

        public CompositeQualifiedResolver(ObjectReference reference, IFieldResolver originalResolver, IQualifiedFieldResolverProvider substProvider)
        {
            this.reference = reference;
            this.originalResolver = originalResolver;
            this.substituteProvider = substProvider;
        }

        public object GetValue(string fieldRef, ExpressionEvals expressionEvals)
        {
            return GetValue(fieldRef, ObjectFieldQualifier.Current, expressionEvals);
        }

        /// <summary>
        /// SQL translation always goes to the wrapped resolver, never to a substitute, and throws
        /// if no resolver was supplied.
        /// </summary>
        public Expression ToSQLExpression(string fieldRef, ParameterExpression lambdaParam)
        {
            return GetOriginalResolver().ToSQLExpression(fieldRef, lambdaParam);
        }

        /// <summary>
        /// Convert.ToString turns a null value into an empty string.
        /// </summary>
        public string GetStringValue(string fieldRef, ExpressionEvals expressionEvals)
        {
            return Convert.ToString(GetValue(fieldRef, ObjectFieldQualifier.Current, expressionEvals));
        }

        public object GetValue(string fieldRef, ISelectorQualifier qualifier, ExpressionEvals expressionEvals)
        {
            ValidatedFieldInfo validatedFieldInfo = null;
            var objRefProvider = originalResolver as IObjectReferenceProvider;
            bool isLanguageValidated = false;

            // A Neutral qualifier with no arguments skips the validation lookup. Any other
            // qualifier asks the wrapped resolver, if it provides object references, for the
            // field's validation info.
            bool isNeutralOrEmptyQualifier = qualifier.Qualifier == SelectorQualifierType.Neutral && !qualifier.Arguments.Any();
            if (objRefProvider != null && !isNeutralOrEmptyQualifier)
            {
                validatedFieldInfo = (originalResolver as IObjectReferenceProvider).GetValidatedField(fieldRef);
                // A field counts as language-validated when its validation table stores it under
                // one field but shows another, for example store "Code" and display "Name". Such
                // reads must go through the validation record.
                isLanguageValidated = (validatedFieldInfo != null && (validatedFieldInfo.ValidationStoreFieldRef != validatedFieldInfo.ValidationDisplayFieldRef));
            }
            var qualifiedOriginalResolver = originalResolver as IQualifiedFieldResolver;
            // The wrapped resolver answers directly only when it supports every flag of the
            // requested qualifier and the field is not language-validated.
            if (qualifiedOriginalResolver != null && (qualifiedOriginalResolver.SupportedQualifiers & qualifier.Qualifier) == qualifier.Qualifier && !isLanguageValidated)
                return qualifiedOriginalResolver.GetValue(fieldRef, qualifier, expressionEvals);

            // Without a record reference there is nothing to look up elsewhere, so only plain
            // reads from the wrapped resolver remain.
            if (reference == null)
            {
                if (qualifier.Qualifier == SelectorQualifierType.Neutral || qualifier.Qualifier == SelectorQualifierType.Current)
                    return GetOriginalResolver().GetValue(fieldRef, expressionEvals);
                else
                    throw new InvalidOperationException("Resolver is not initialized with valid ObjectReference which could be resolved against database.");
            }

            // Original reads never redirect to the validation record. They fall through to the
            // record's own substitute.
            if (qualifier.Qualifier != SelectorQualifierType.Original && validatedFieldInfo != null)
            {
                if (qualifier.Qualifier == SelectorQualifierType.Language || isLanguageValidated)
                {
                    if (qualifiedOriginalResolver != null)
                    {
                        object newId;
                        try
                        {
                            // A failing read of the id field is treated the same as a missing id.
                            newId = qualifiedOriginalResolver.GetValue(validatedFieldInfo.ValidatedIdFieldRef, ObjectFieldQualifier.Current, expressionEvals);
                        }
                        catch (Exception)
                        {
                            newId = null;
                        }

                        // When the id is missing or the record is still new, the validation record
                        // is found by the store field's neutral value rather than by id.
                        bool idIsNEwRef = newId == null || DataModel.IsNewRecordId(reference.Id);
                        
                        // null and 'NEWID' should have ValidationStoreFieldRef 
                        ObjectReference desiredReference = null;
                        if (idIsNEwRef)
                            desiredReference = GetValidationRecordReferenceByStoreField(fieldRef, validatedFieldInfo, qualifiedOriginalResolver, expressionEvals);
                        else
                        {
                            // For a saved record, a language-validated field always redirects.
                            // Other fields redirect only when the id differs from its Original
                            // value, and only if the wrapped resolver can supply Original at all.
                            bool isChanged = isLanguageValidated;
                            if (!isChanged && (qualifiedOriginalResolver.SupportedQualifiers & SelectorQualifierType.Original) == SelectorQualifierType.Original)
                            {
                                object originalId = qualifiedOriginalResolver.GetValue(validatedFieldInfo.ValidatedIdFieldRef, ObjectFieldQualifier.Original, expressionEvals);
                                isChanged = !Object.Equals(newId, originalId);
                            }
                            if (isChanged)
                                desiredReference = new ObjectReference(validatedFieldInfo.ValidationTableRef, Convert.ToString(newId));
                        }
                        if (desiredReference != null)
                        {
                            // Reads the display field of the validation record with the caller's
                            // qualifier, through a new resolver on every such call.
                            IQualifiedFieldResolver qualifiedFieldResolver = substituteProvider.CreateFieldResolver(desiredReference, qualifier);
                            return qualifiedFieldResolver.GetValue(validatedFieldInfo.ValidationDisplayFieldRef, qualifier, expressionEvals);
                        }
                    }
                }
            }

            // Every read not redirected above is taken from the record itself. That includes
            // validated fields whose id is unchanged and cases where no resolver could be asked
            // for the id.
            if (mainSubstituteResolver == null)
            {
                mainSubstituteResolver = substituteProvider.CreateFieldResolver(reference, qualifier);
            }
            return mainSubstituteResolver.GetValue(fieldRef, qualifier, expressionEvals);
        }

        /// <summary>
        /// In cases when ValidationStoreFieldRef differs from ValidationRecordFieldRef we could not just take
        /// id of validated record from field since validation is done on different record gathered by ValidationStoreFieldRef.
        /// </summary>
        private static AbsoluteObjectReference GetValidationRecordReferenceByStoreField(string validatedFieldRef, ValidatedFieldInfo validatedFieldInfo, IQualifiedFieldResolver qualifiedOriginalResolver, ExpressionEvals calculatedField)
        {
            // Takes the field's Neutral value from the wrapped resolver. It then builds the
            // condition ValidationStoreFieldRef = that value, for example Code = 'EN', so the
            // reference points at whichever validation row holds it.
            object neutralStoreFieldValue = qualifiedOriginalResolver.GetValue(validatedFieldRef, ObjectFieldQualifier.Neutral, calculatedField);

            var condition = new ExpressionMetaData.BinaryNode()
            {
                Left = new ExpressionMetaData.FieldNode()
                {
                    Details = new ExpressionMetaData.SelectionNode()
                    {
                        Selector = validatedFieldInfo.ValidationStoreFieldRef
                    }
                },
                Op = ExpressionMetaData.BinaryOp.Equal,
                Right = new ExpressionMetaData.LiteralNode()
                {
                    Value = neutralStoreFieldValue
                }
            };
            return new AbsoluteObjectReference(validatedFieldInfo.ValidationTableRef, condition);
        }

        /// <summary>
        /// Advertises all four qualifiers, so Create returns such a resolver unchanged if it is
        /// passed back in as the original.
        /// </summary>
        public SelectorQualifierType SupportedQualifiers
        {
            get
            {
                return SelectorQualifierType.Language | SelectorQualifierType.Original
                         | SelectorQualifierType.Current | SelectorQualifierType.Neutral;
            }
        }

        /// <summary>
        /// Throws rather than returning null, so TableKey, ToSQLExpression and the unqualified
        /// fallback fail with a clear message when no resolver was supplied.
        /// </summary>
        private IFieldResolver GetOriginalResolver()
        {
            if (originalResolver == null)
                throw new InvalidOperationException("Resolver is not supplied for object reference");
            return originalResolver;
        }

        public string TableKey
        {
            get
            {
                return GetOriginalResolver().TableKey;
            }
        }

        public string Id
        {
            get
            {
                // Comes from the stored reference, not from the wrapped resolver.
                return reference.Id;
            }
        }

        /// <summary>
        /// Create resolver for references with abillity to resolve other language based references and to grab values from other records
        /// </summary>
        /// <param name="originalResolver">Initial resolver</param>
        /// <param name="reference">ObjectReference related to originalResolver</param>
        /// <param name="connection">Connection for accessing database</param>
        /// <param name="sessionContext">Context if database record is session-sensitive i.e. logged in, current languages etc.</param>
        /// <returns>FieldResolver that support IQualifiedFieldResolver </returns>
        public static IQualifiedFieldResolver Create(IFieldResolver originalResolver, ObjectReference reference, IConnection connection, ISessionContext sessionContext)
        {
            // A missing reference is taken from the wrapped resolver when it provides a non-empty
            // one, and otherwise stays null.
            if (reference == null)
            {
                reference = GetRecordReference(originalResolver);
            }

            var qualifiedFieldResolver = originalResolver as IQualifiedFieldResolver;
            // A resolver that already supports exactly all four qualifiers needs no wrapping. The
            // connection and session are then not used.
            if (qualifiedFieldResolver != null && qualifiedFieldResolver.SupportedQualifiers == (SelectorQualifierType.Language | SelectorQualifierType.Original | SelectorQualifierType.Current | SelectorQualifierType.Neutral)
                )
                return qualifiedFieldResolver;
            // Otherwise, fallback reads go to the database through the given connection and
            // session context.
            return new CompositeQualifiedResolver(reference, originalResolver, new DatabaseResolverProvider(connection, sessionContext));

        }

        /// <summary>
        /// Try to get ObjectReference of initial resolver
        /// </summary>
        /// <returns>Object Reference if originalResolver implements IObjectReferenceProvider and references are valid otherwise NULL</returns>
        public static ObjectReference GetRecordReference(IFieldResolver originalResolver)
        {
            ObjectReference result = null;
            var objRefProvider = originalResolver as IObjectReferenceProvider;
            if (objRefProvider != null)
            {
                result = objRefProvider.ObjectReference;
                // A reference without a table, or a plain ObjectReference without an id, counts as
                // empty and yields null.
                if (IsEmptyReference(result))
                    result = null;
            }
            return result;
        }

        internal static bool IsEmptyReference(ObjectReference objectReference)
        {
            // Only the exact base type needs an id. A subclass with a table but no Id, such as a
            // condition-based AbsoluteObjectReference, is not empty.
            return String.IsNullOrEmpty(objectReference.TableRef) || (String.IsNullOrEmpty(objectReference.Id) && objectReference.GetType() == typeof(ObjectReference));
        }

        public IFieldMetaData GetFieldMetaData(string fieldRef)
        {
            return null;
        }

    }

    /// <summary>
    /// Describes how a field is validated against a record of another table. GetValue uses the id
    /// field or the store field to locate that record, then reads the display field from it.
    /// </summary>
    public class ValidatedFieldInfo
    {
        /// <summary>
        /// Name of field that contain ID of valid record
        /// </summary>
        public string ValidatedIdFieldRef;

        /// <summary>
        /// Name of index field to run add/update search of
        /// base record contained in ValidatedIdFieldRef
        /// </summary>
        public string ValidationStoreFieldRef;

        /// <summary>
        /// Name of field to take data from valid record by it's id
        /// </summary>
        public string ValidationDisplayFieldRef;

        /// <summary>
        /// Name of table where valid record resides
        /// </summary>
        public string ValidationTableRef;
    }

    /// <summary>
    /// Provides resolver for object reference that could use database
    /// </summary>
    class DatabaseResolverProvider: IQualifiedFieldResolverProvider
    {
        private IConnection connection;
        private ISessionContext sessionContext;
        public DatabaseResolverProvider(IConnection connection, ISessionContext sessionContext)
        {
            this.sessionContext = sessionContext;
            this.connection = connection;
        }

        public IQualifiedFieldResolver CreateFieldResolver(ObjectReference objectReference, ISelectorQualifier qualifier)
        {
            return CreateFieldResolver(objectReference, qualifier, connection, sessionContext);
        }

        public static IQualifiedFieldResolver CreateFieldResolver(ObjectReference objectReference, ISelectorQualifier qualifier, IConnection connection, ISessionContext sessionContext)
        {
            // Each call builds a new DatabaseFieldResolver for the reference over the given
            // connection and session context.
            return new DatabaseFieldResolver(objectReference, connection, sessionContext);
        }
    }
}
