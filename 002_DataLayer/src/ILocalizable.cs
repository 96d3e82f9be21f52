namespace DataLayer
{
    public interface ILocalizable
    {
        /// <summary>
        /// Calls for access to translations.
        /// Contains only languages in scope.
        /// </summary>
        TranslationTable dctTranslations { get; set; }
    }
}
