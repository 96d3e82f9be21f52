using System;
using System.Linq;
using DataLayer.Localization;

namespace DataLayer.AbsoluteReferences
{
	/// <summary>
	/// Field and record resolver provider that uses object transaction as the possible source of records and fields.
	/// Makes sure that copy-on-read model is applied consistenly between the intermediate results from object queries.
	/// </summary>
	internal class ObjectTransactionResolverProvider : IQualifiedFieldResolverProvider
	{
		private ObjectTransaction transaction;

		public ObjectTransactionResolverProvider(ObjectTransaction transaction)
		{
			this.transaction = transaction;
		}

		public IQualifiedFieldResolver CreateFieldResolver(ObjectReference objectReference, ISelectorQualifier referencedQualifier)
		{
			var connection = transaction.GetConnection();  // This is nuanced because of performance issues. AIF queries can generate a lot of mssql connections, which is inefficient.
														   // NOTE: The ObjectReference to be used is an AbsoluteObjectReference with objectReference.Id already filled in, which allows fetching the correct object instance from the ObjectTransaction.
			var sessionContext = transaction.SessionContext;
			if (IsSupportedByObjectTransaction(objectReference, referencedQualifier, sessionContext))
			{
				// We can read object from transaction.
				string recId = objectReference.Id;

				// If some parts of query are being resolved from ObjectTransaction, we should record
				// the usage of whole operation object to transaction. This so that working objects can be properly
				// synced with database when query is resolved.
				transaction.AddObjectOp(objectReference.TableRef, recId);

				var innerResolver = new ObjectTransactionFieldResolver(transaction, recId);
				// Need to include database resolver in case object transaction resolver does not implement the field (or it's a ref).
				return CompositeQualifiedResolver.Create(innerResolver, objectReference, connection, sessionContext);
			}
			else
			{
				// Cannot read object from object transaction; resolve value from database.
				return DatabaseResolverProvider.CreateFieldResolver(objectReference, referencedQualifier, connection, sessionContext);
			}
		}
		internal static bool IsSupportedByObjectTransaction(ObjectReference objectReference, ISelectorQualifier referencedQualifier, ISessionContext sessionContext)
		{
			string localeQualifier = GetLocaleQualifier(referencedQualifier, sessionContext);

			return objectReference.Id != null
				// Object transaction does not currently apply any locale qualifiers, meaning the values will not be correct (always current language pack, no data language pack support).
				// At least NeutralValue("field") should be supported in aggregations.
				&& string.IsNullOrEmpty(localeQualifier);
		}

		internal static string GetLocaleQualifier(ISelectorQualifier referencedQualifier, ISessionContext sessionContext)
		{
			if (referencedQualifier.Qualifier != SelectorQualifierType.Language)
			{
				return null;
			}

			if (!referencedQualifier.Arguments.Any())
			{
				return null;
			}

			string languageOrCulure = (string)referencedQualifier.Arguments.First();
			if (string.IsNullOrEmpty(languageOrCulure) || languageOrCulure == sessionContext.LanguagePack() || languageOrCulure == sessionContext.LanguageId() || languageOrCulure == sessionContext.DefaultLanguagePack() || languageOrCulure == sessionContext.NativeLanguageId())
			{
				// Ignore empty ones and language formats used by the session itself (including default fallbacks).
				return null;
			}

			// Culture can be provided also, in which case we need to figure out the language pack that is used for underlying localized columns.
			var culture = LocalizationCultureRetriever.GetSupportedCultures(sessionContext).FirstOrDefault(c => (c.LanguagePack == languageOrCulure) || (c.CultureId == languageOrCulure));
			if (culture == null)
			{
				throw new ObjectTransactionException(S._E("Culture '{0}' could not be found.", languageOrCulure));
			}

			return culture.LanguagePack;
		}
	}
}
