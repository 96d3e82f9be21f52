using System;

namespace DataLayer
{
    /// <summary>
    /// Flags for CONTAINS command options (values joined with OR should be used if there's more than one)
    /// </summary>
    [Flags]
    public enum FullTextSearchOptions
    {
        None = 0,
        Default = 15,
        StemAll = 3,
        TrimPrefixAll = 12,
        ThrowOnAll = 896,
        StemTerms = 1,
        StemPhrases = 2,
        TrimPrefixTerms = 4,
        TrimPrefixPhrases = 8,
        ThrowOnUnbalancedParens = 128,
        ThrowOnUnbalancedQuotes = 256,
        ThrowOnInvalidNearUse = 512,
    }
}
