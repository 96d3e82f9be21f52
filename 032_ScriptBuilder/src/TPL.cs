/*
 * Turns layout templates into compact JSON and translates their string values. CompileTpl expands
 * variables over the raw template text and then parses it with comments ignored;
 * TranslateSingleTpl takes such JSON and swaps string values found in a translation table.
 */
using System;
using System.IO;
using System.Linq;
using DataLayer;
using HEAT.WebUI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ScriptBuilder
{
    // Layout template compiler: a .tpl file is a JSON layout with $(Variable) references (from the environment,
    // plus $(AppId)) and // or /* */ comments; the result is compact JSON.
    public class TPL
    {
        private readonly BaseEnvironment environment;

        public TPL(BaseEnvironment environment)
        {
            // A null environment becomes an empty one, so CompileTpl can still enumerate
            // Variables.
            this.environment = environment ?? new BaseEnvironment();
        }

        public string CompileTpl(string templatePath, string appId, string minifier)
        {
            var text = File.ReadAllText(templatePath);
            // A fresh copy takes the variables so adding AppId leaves the shared environment
            // unchanged; AppId overrides a variable of that name, and a null appId becomes empty.
            var env = new BaseEnvironment();
            foreach (var variable in environment.Variables)
                env[variable.Key] = variable.Value;
            env["AppId"] = appId ?? string.Empty;
            text = ScriptConfiguration.Expand(text, env);

            JToken layout;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(text)))
                {
                    layout = JToken.ReadFrom(reader, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
                }
            }
            catch (JsonReaderException ex)
            {
                // Parse errors surface as FormatException naming the template, with the reader's
                // error kept as inner exception.
                throw new FormatException(string.Format("Template \"{0}\" is not valid: {1}", templatePath, ex.Message), ex);
            }
            return layout.ToString(Formatting.None);
        }

        // Replaces every string value that is a key of the translation table with its text in the given language.
        public string TranslateSingleTpl(string languageId, string json, TranslationTable translationTable)
        {
            if (translationTable == null || translationTable.FieldTranslations.Count == 0 || string.IsNullOrEmpty(json))
                return json;

            var layout = JToken.Parse(json);
            // A root that is a single value is handled as a one-item list; property names are
            // never translated, only string values.
            var tokens = layout is JContainer container ? container.DescendantsAndSelf() : new[] { layout };
            foreach (var value in tokens.OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
            {
                var fieldTranslation = translationTable.GetFieldTranslationByFieldName((string)value.Value);
                var translation = fieldTranslation == null ? null : fieldTranslation.GetTranslationByCulture(languageId);
                // A missing translation, or one whose Value is null, leaves the original text in
                // place.
                if (translation != null && translation.Value != null)
                    value.Value = translation.Value.ToString();
            }
            return layout.ToString(Formatting.None);
        }
    }
}
