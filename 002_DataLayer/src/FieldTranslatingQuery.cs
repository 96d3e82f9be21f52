/*
 * Extends a query so that chosen fields can be read in the caller's culture. Each AddTranslation
 * call records the table alias and field of one translatable field. When the culture differs from
 * the default, it also left-joins a translations table under the alias "Trans" plus the field's
 * index and selects that alias's Translation column. The read helpers then return the translation,
 * or fall back to the original field when there is no translation or the lookup fails.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using MetaDataDefinition;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
    public class FieldTranslatingQuery : Query
    {
        private readonly string _defaultCulture;
        private const string _TranslationTableAlias = "Trans";
        private const string _QuickActionsTableAlias = "ad";
        private bool _TraslationIsNeeded;
        private int _AlreadyTranslatedFields = 0;
        private readonly List<string> _TranslatedFieldNames = new List<string>();
        private readonly List<string> _TranslatedTableAliases = new List<string>();
            
        public FieldTranslatingQuery( string defaultCulture )
            :base((ObjectTableMap)null)
        {
            _defaultCulture = defaultCulture;
        }
          
        public FieldTranslatingQuery()
            : base((ObjectTableMap)null)
        {
            // Used when no culture is given, so only cultures other than en-US cause a translation
            // join.
            _defaultCulture = "en-US";  /*english*/ 
        }
 
        public FieldTranslatingQuery(Query query, string defaultCulture)
            :base(query, null)
        {
            _defaultCulture = defaultCulture;
        }


        public int AlreadyTranslatedFields => _AlreadyTranslatedFields;

        public void AddTranslation(string currentCulture, string TranslatedTableAlias, String TranslatedFieldName, Expression<Func<Record, bool>> TranslationLeftJoinExpression)
        {
            // The count is bumped first, so the field just added has index count minus 1, and that
            // index is what the aliases and the value methods use.
            _AlreadyTranslatedFields++;
            // The comparison ignores case. Each call overwrites the flag, so the culture passed
            // last decides whether any field is read from a translation.
            _TraslationIsNeeded = (string.Compare(currentCulture, _defaultCulture, true) != 0);
            // The names are recorded even when no join is added, so the list index always matches
            // the translated-field number used by TranslatedFieldValue.
            _TranslatedFieldNames.Add( TranslatedFieldName );
            _TranslatedTableAliases.Add( TranslatedTableAlias );
            if ( _TraslationIsNeeded)
            {
                // Example: the first call joins under alias "Trans0" and selects
                // "Trans0.Translation". A left outer join keeps rows that have no translation.
                AddJoin(TranslatedTableAlias, new Table("Bradalin_def_translations", TranslationTableAlias(_AlreadyTranslatedFields - 1)), QueryJoinKind.LeftOuter, TranslationLeftJoinExpression);
                AddField(TranslationTableAlias(_AlreadyTranslatedFields-1) + ".Translation");
            }
        }

        public string TranslationTableAlias()
        {
            return TranslationTableAlias(0);
        }

        public string TranslationTableAlias(int translatedFieldNum)
        {
            return _TranslationTableAlias + translatedFieldNum.ToString();
        }

        public DataValue TranslatedFieldValue(Record rec)
        {
            return TranslatedFieldValue(rec, 0);
        }

        public DataValue TranslatedFieldValue(Record rec, int translatedFieldNum)
        {   
            if (_TraslationIsNeeded)
            {   
                try
                {   
                    if (!rec.tf[TranslationTableAlias(translatedFieldNum) + ".Translation"].IsNull())
                    {   
                        // A non-null translation wins over the original field value.
                        return rec.tf[TranslationTableAlias(translatedFieldNum) + ".Translation"];
                    }
                    else
                    {   
                        return rec.tf[_TranslatedTableAliases[translatedFieldNum] + "." + _TranslatedFieldNames[translatedFieldNum]];
                    }
                }
                catch
                {

                }
            }

            return rec.tf[_TranslatedTableAliases[translatedFieldNum] + "." + _TranslatedFieldNames[translatedFieldNum]];

        }

        public string GetTranslatedFieldValue(Record rec, int translatedFieldNum, string field)
        {
            try
            {   
                // Returns null without reading when no translation join was added, and returns
                // null on any read failure.
                return (_TraslationIsNeeded) ? rec.tf[TranslationTableAlias(translatedFieldNum) + "." + field].GetString() : null;
            }
            catch
            {   
                return null;
            }
        }

        public string GetOriginalFieldValue(Record rec, string field)
        {
            try
            {   
                // Always reads from the fixed alias "ad", whatever aliases were passed to
                // AddTranslation.
                return rec.tf[_QuickActionsTableAlias + "." + field].GetString();  
            }
            catch
            {   
                return null;
            }
        }
    }
}
