/*
 * Generates an XSLT 1.0 stylesheet whose output is a Transactions element. Callers chain
 * NewBuilder, AddVariable, AddImportTemplate, the template setters, AddFieldNode, AddField and
 * SetFieldValue, using each Build to step back up to the parent builder, and end with BuildFiles.
 * The root template uses xsl:choose to call the first non-default template whose conditions hold,
 * with the default template as the fallback. Each named template writes one Transaction holding
 * its field nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ServiceManager.XSLBuilder.Enums;
using ServiceManager.XSLBuilder.Interfaces;

namespace ServiceManager.XSLBuilder
{
    public class DataImportBuilder : IDataImportBuilder
    {
        private static readonly XNamespace Xsl = "http://www.w3.org/1999/XSL/Transform";

        private readonly string _name;
        /// <summary>
        /// Kept in insertion order for output; a later variable whose name matches an earlier one
        /// exactly is ignored.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _variables = new List<KeyValuePair<string, string>>();
        private readonly List<TemplateBuilder> _templates = new List<TemplateBuilder>();

        private DataImportBuilder(string name)
        {
            _name = name;
        }

        public static IDataImportBuilder NewBuilder(string name)
        {
            return new DataImportBuilder(name);
        }

        public IDataImportBuilder AddVariable(string name, string selectPath)
        {
            // The name check is case-sensitive, so "Id" and "id" are both kept.
            if (!_variables.Any(v => v.Key == name))
            {
                _variables.Add(new KeyValuePair<string, string>(name, selectPath));
            }

            return this;
        }

        public IImportTemplateBuilder AddImportTemplate(string name)
        {
            // Templates keep the order in which they are added, and that order decides which when
            // branch is tested first.
            var template = new TemplateBuilder(this, name);
            _templates.Add(template);
            return template;
        }

        public void BuildFiles(out string generatedXsl)
        {
            var stylesheet = new XElement(Xsl + "stylesheet",
                new XAttribute("version", "1.0"),
                new XAttribute(XNamespace.Xmlns + "xsl", Xsl.NamespaceName),
                new XComment(_name),
                new XElement(Xsl + "output", new XAttribute("method", "xml"), new XAttribute("indent", "yes")));

            foreach (var variable in _variables)
            {
                // Top-level variables are visible to every template, and conditions refer to them
                // as $ followed by prefix and property.
                stylesheet.Add(new XElement(Xsl + "variable", new XAttribute("name", variable.Key), new XAttribute("select", variable.Value)));
            }

            var choose = new XElement(Xsl + "choose");
            // xsl:choose runs the first true branch, so a template with no active conditions has
            // the test "true()" and hides every template added after it.
            foreach (var template in _templates.Where(t => !t.IsDefault))
            {
                choose.Add(new XElement(Xsl + "when", new XAttribute("test", template.ConditionTest()),
                    new XElement(Xsl + "call-template", new XAttribute("name", template.Name))));
            }

            // Only the first template marked default becomes the otherwise branch, but the loop
            // below still writes a named template for every template.
            var defaultTemplate = _templates.FirstOrDefault(t => t.IsDefault);
            if (defaultTemplate != null)
            {
                choose.Add(new XElement(Xsl + "otherwise", new XElement(Xsl + "call-template", new XAttribute("name", defaultTemplate.Name))));
            }

            stylesheet.Add(new XElement(Xsl + "template", new XAttribute("match", "/"),
                new XElement("Transactions", choose.HasElements ? choose : null)));
            foreach (var template in _templates)
            {
                stylesheet.Add(template.ToXsl());
            }

            generatedXsl = new XDocument(new XDeclaration("1.0", "utf-8", null), stylesheet).ToString();
        }

        /// <summary>
        /// XPath 1.0 string literals have no escape character, so the quote style depends on the
        /// value. "abc" becomes 'abc' and O'Neil becomes "O'Neil". A value with both kinds of
        /// quote, It's "x", becomes concat('It', "'", 's "x"').
        /// </summary>
        private static string Literal(string value)
        {
            value = value ?? string.Empty;
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }

            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }

            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

        private class TemplateBuilder : IImportTemplateBuilder
        {
            private readonly DataImportBuilder _owner;
            private readonly List<FieldNodeBuilder> _fieldNodes = new List<FieldNodeBuilder>();
            /// <summary>
            /// Replaced as a whole by SetConditionsForModel, never merged.
            /// </summary>
            private List<IConditionModel> _conditions = new List<IConditionModel>();
            /// <summary>
            /// Templates produce Insert transactions unless SetTransactionType changes it.
            /// </summary>
            private TransactionType _transactionType = TransactionType.Insert;

            public TemplateBuilder(DataImportBuilder owner, string name)
            {
                _owner = owner;
                Name = name;
            }

            public string Name { get; }

            public bool IsDefault { get; private set; }

            public IImportTemplateBuilder SetDefault(bool isDefault)
            {
                // A template marked default is taken out of the when branches and used only as the
                // otherwise branch.
                IsDefault = isDefault;
                return this;
            }

            public IImportTemplateBuilder SetTransactionType(TransactionType transactionType)
            {
                _transactionType = transactionType;
                return this;
            }

            public IImportTemplateBuilder SetConditionsForModel(IEnumerable<IConditionModel> conditions)
            {
                _conditions = conditions == null ? new List<IConditionModel>() : conditions.ToList();
                return this;
            }

            public IFieldNodeBuilder AddFieldNode(string name)
            {
                var node = new FieldNodeBuilder(this, name);
                _fieldNodes.Add(node);
                return node;
            }

            public IDataImportBuilder Build()
            {
                return _owner;
            }

            public string ConditionTest()
            {
                // Only conditions with UseCondition set and a non-empty Property count, and they
                // are joined with "and", for example "$a = 'x' and $b != 'y'".
                var tests = _conditions.Where(c => c.UseCondition && !string.IsNullOrEmpty(c.Property)).Select(Test).ToList();
                return tests.Count == 0 ? "true()" : string.Join(" and ", tests);
            }

            public XElement ToXsl()
            {
                // The type attribute is the enum name, for example "Upsert".
                var transaction = new XElement("Transaction", new XAttribute("type", _transactionType.ToString()));
                foreach (var node in _fieldNodes)
                {
                    transaction.Add(node.ToXml());
                }

                // Transaction and its field elements have no namespace, so the processor copies
                // them to the output as literal elements.
                return new XElement(Xsl + "template", new XAttribute("name", Name), transaction);
            }

            private static string Test(IConditionModel condition)
            {
                // Prefix "src_" with Property "Status" gives "$src_Status"; a null prefix is
                // dropped.
                string variable = "$" + (condition.Prefix ?? string.Empty) + condition.Property;
                string value = Literal(condition.Value);
                // A null operator is treated as Equals.
                switch (condition.Operator ?? ConditionOperator.Equals)
                {
                    case ConditionOperator.NotEquals:
                        return string.Format("{0} != {1}", variable, value);
                    case ConditionOperator.Contains:
                        return string.Format("contains({0}, {1})", variable, value);
                    case ConditionOperator.NotContains:
                        return string.Format("not(contains({0}, {1}))", variable, value);
                    case ConditionOperator.StartsWith:
                        return string.Format("starts-with({0}, {1})", variable, value);
                    case ConditionOperator.EndsWith:
                        // XPath 1.0 has no ends-with, so this compares the tail: for "report.csv"
                        // and ".csv", 10 - 4 + 1 = 7, and substring from position 7 is ".csv".
                        return string.Format("substring({0}, string-length({0}) - string-length({1}) + 1) = {1}", variable, value);
                    default:
                        return string.Format("{0} = {1}", variable, value);
                }
            }
        }

        private class FieldNodeBuilder : IFieldNodeBuilder
        {
            private readonly TemplateBuilder _owner;
            private readonly string _name;
            private readonly List<FieldBuilder> _fields = new List<FieldBuilder>();

            public FieldNodeBuilder(TemplateBuilder owner, string name)
            {
                _owner = owner;
                _name = name;
            }

            public IFieldBuilder AddField(string name)
            {
                var field = new FieldBuilder(this, name);
                _fields.Add(field);
                return field;
            }

            public IImportTemplateBuilder Build()
            {
                return _owner;
            }

            public XElement ToXml()
            {
                // The node element is named by the caller and holds its fields in the order they
                // were added.
                return new XElement(_name, _fields.Select(f => f.ToXml()));
            }
        }

        private class FieldBuilder : IFieldBuilder
        {
            private readonly FieldNodeBuilder _owner;
            private readonly string _name;
            /// <summary>
            /// Starts empty, so every Field element has text even if SetFieldValue is never called.
            /// </summary>
            private string _value = string.Empty;

            public FieldBuilder(FieldNodeBuilder owner, string name)
            {
                _owner = owner;
                _name = name;
            }

            public IFieldBuilder SetFieldValue(string value)
            {
                _value = value ?? string.Empty;
                return this;
            }

            public IFieldNodeBuilder Build()
            {
                return _owner;
            }

            public XElement ToXml()
            {
                // Writes a Field element with a name attribute, as in <Field
                // name="Status">Open</Field>; the value is plain text, not an XPath expression.
                return new XElement("Field", new XAttribute("name", _name), _value);
            }
        }
    }
}
