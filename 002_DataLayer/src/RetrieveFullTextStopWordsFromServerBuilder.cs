/*
 * Builds a cache item holding SQL Server full-text system stop words for a language pack, plus the
 * session's default language pack. The cache calls Build, which reads the
 * sys.fulltext_system_stopwords view through a new connection. Build filters by one or two
 * language ids and collects the words into a case-insensitive set. Any failure is logged and
 * rethrown as a DataLayerException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HEAT;
using HEAT.Cache;
using ServiceManager.Logging;

namespace DataLayer
{
    public class RetrieveFullTextStopWordsFromServerBuilder : ICacheItemBuilder
    {
        private readonly ISessionContext _sessionContext;
        private readonly string _languagePack;
        /// <summary>
        /// Static, so one logger is shared by every builder instance.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        public RetrieveFullTextStopWordsFromServerBuilder(ISessionContext sessionContext, string languagePack)
        {
            _languagePack = languagePack;
            _sessionContext = sessionContext;
        }

        public T Build<T>()
        {
            // Convert.ChangeType returns the set unchanged when T is HashSet<string>; HashSet does
            // not implement IConvertible, so any other T fails with InvalidCastException.
            return (T) Convert.ChangeType(RetrieveFullTextStopWordsFromServerFromDB(_languagePack), typeof(T));
        }

        public HashSet<string> RetrieveFullTextStopWordsFromServerFromDB(string languagePack)
        {
            try
            {
                using (var connection = new Connection(_sessionContext))
                {
                    var query = new Query {Connection = connection};
                    query.AddTable("[sys].[fulltext_system_stopwords]");
                    query.AddField("stopword");
                    int lcid = ObjectQuery.GetFourDigitLCID(languagePack);
                    int deflcid = ObjectQuery.GetFourDigitLCID(_sessionContext.DefaultLanguagePack());
                    // When the requested pack maps to the same id as the default, a single
                    // equality is used; otherwise rows for either id are read.
                    if (lcid == deflcid)
                    {
                        query.AddWhere(r => r.tf["language_id"] == lcid);
                    }
                    else
                    {
                        query.AddWhere(r => r.tf["language_id"] == lcid || r.tf["language_id"] == deflcid);
                    }
                    // If both languages list the same word, or the same word in different cases,
                    // the set keeps a single entry.
                    var hashSet = new HashSet<string>(CreateCaseInsensitiveComparer(languagePack, _sessionContext.DefaultLanguagePack()));
                    foreach (Record record in query)
                    {
                        hashSet.Add((string) record.tf["stopword"]);
                    }
                    
                    return hashSet;
                }
            }
            catch (Exception e)
            {
                // The original exception is logged here; the thrown DataLayerException keeps only
                // its message, not the exception itself.
                _logger.LogError("DAT-LYR-002406", SubSystemID.DATALAYR, new LoggingContext("SystemLog"), e, e.Message);
                throw new Exceptions.DataLayerException(S._E(e.Message));
            }
        }
        
        /// <summary>
        /// Uses a culture-aware ignore-case comparer only when the pack is non-empty and differs
        /// from the default, ignoring case; for example "en-us" against "en-US" counts as equal and
        /// falls through to OrdinalIgnoreCase.
        /// </summary>
        private static IEqualityComparer<string> CreateCaseInsensitiveComparer(string languagePack, string defaultLanguagePack)
        {
            if (!string.IsNullOrEmpty(languagePack) && !string.Equals(languagePack, defaultLanguagePack, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A name that is not a known culture throws CultureNotFoundException, which is
                    // caught so the ordinal comparer is used instead.
                    return StringComparer.Create(new CultureInfo(languagePack), true);
                }
                catch (CultureNotFoundException)
                {
                    // Unsupported language pack, use default comparer
                }
            }

            return StringComparer.OrdinalIgnoreCase;
        }
    }
}
