/*
 * Finds and translates string values in metadata objects whose members carry LocalizableAttribute.
 * CollectLocalizableValues and TranslateLocalizableValues both walk the object graph with
 * ElementInfo.EnumerateObject and hand each step to a stack-based handler. A non-pop step pushes
 * the value together with a localizable flag. A PopContainer step pops it, and that flag, or the
 * parent's flag for dictionary entries and list items, decides whether the string is used. The
 * collector records each string with its translation path. The translator rebuilds the graph into
 * new instances and swaps in strings found in the translation table under the same path. Both
 * sides get paths from the same provider, chosen per element, so keys from collection match keys
 * at translation time.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using MetaDataDefinition.Attributes;
using System.Reflection;
using System.Text;
using MetaDataDefinition.Revisions.R1;
using SaaS.Shared;
using static SaaS.Shared.ReflectionUtils;
using SaaS.Shared.Extensions;

namespace DataLayer
{
    public static class MetaDataLocalization
    {
        /// <summary>
        /// Used only to log objects that cannot be instantiated during translation.
        /// </summary>
        static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();

        /// <summary>
        /// Joins path segments in every translation key built here.
        /// </summary>
        public const string ItemPathSeparator = "/";
        /// <summary>
        /// When this language is requested, the supplied translation table is replaced by one
        /// generated from the object itself.
        /// </summary>
        public const string TestLanguageId = "vo-VO";

        /// <summary>
        /// One localizable string found in the graph: the path used as its translation key, the
        /// original text, and the object name taken from the attribute's UseObjectName.
        /// </summary>
        public class LocalizedPropertyInfo
        {
            public string PropertyPath;
            public string Value;
            public string ObjectNameOverride;

            public LocalizedPropertyInfo(string propertyName, string value, string objectNameOverride)
            {
                PropertyPath = propertyName;
                Value = value;
                ObjectNameOverride = objectNameOverride;
            }

            public override string ToString()
            {
                return $"{PropertyPath}   ({GetType().Name})";
            }
        }

        public class LocalizableValuesCollector
        {
            class StackItem
            {
                public object value;
                public bool localizable;
            }

            /// <summary>
            /// Mirrors the nesting of the enumeration; each pop matches the most recent push.
            /// </summary>
            Stack<StackItem> m_stack;
            /// <summary>
            /// Filled during enumeration and returned as-is by CollectLocalizableValues.
            /// </summary>
            internal List<LocalizedPropertyInfo> m_result;

            public LocalizableValuesCollector()
            {
                m_stack = new Stack<StackItem>();
                m_result = new List<LocalizedPropertyInfo>();
            }

            public void HandleElement(ElementInfo.Op op, object value, ElementInfo elementInfo)
            {
                if (op == ElementInfo.Op.PopContainer)
                {
                    StackItem current = m_stack.Pop();
                    // Only values whose exact type is string are recorded; every other popped
                    // value is simply discarded.
                    if (elementInfo != null && MetaDataLocalization.IsString(current.value))
                    {
                        string stringValue = (string)current.value;
                        // A member uses its own flag; a dictionary entry or list item has no
                        // attribute of its own, so it inherits the flag of the collection that
                        // holds it, which is at the top of the stack after the pop.
                        if (elementInfo.memberInfo != null)
                        {
                            if (current.localizable)
                                m_result.Add(CreatePropertyInfo(elementInfo, stringValue));
                        }
                        else if (elementInfo.dictionaryKey != null)
                        {
                            if (m_stack.Peek() .localizable)
                                m_result.Add(CreatePropertyInfo(elementInfo, stringValue));
                        }
                        else
                        {
                            // simple array item
                            if (m_stack.Peek().localizable)
                                m_result.Add(CreatePropertyInfo(elementInfo, stringValue));
                        }
                    }
                }
                else
                {
                    string dictionaryKey = null;

                    // The attribute alone is not enough: expression nodes are further restricted
                    // by the path provider's ShouldLocalize.
                    bool localizable = IsLocalizable(elementInfo, out dictionaryKey);
                    if (localizable)
                        localizable = MetaDataLocalization.CreatePathProvider(elementInfo).ShouldLocalize(elementInfo);

                    m_stack.Push(new StackItem
                    {
                        value = value,
                        localizable = localizable
                    });
                }
            }

            static LocalizedPropertyInfo CreatePropertyInfo(ElementInfo elementInfo, string stringValue)
            {
                string propPath = MetaDataLocalization.CreatePathProvider(elementInfo).GetTranslationPath(elementInfo,
                    MetaDataLocalization.ItemPathSeparator, stringValue);
                var overrideObjectName = GetOverrideObjectName(elementInfo);
                return new LocalizedPropertyInfo(propPath, stringValue, overrideObjectName);
            }

            /// <summary>
            /// Returns true when the member carries LocalizableAttribute. When the attribute lists
            /// IdentifyByFields, dictionaryKey is built from those members' string values on the
            /// container, joined with "#". Empty values and values that parse as integers are
            /// skipped; for example Name="Save", Group="Main", Index="3" gives "Save#Main". With no
            /// identifying fields, dictionaryKey stays null.
            /// </summary>
            public static bool IsLocalizable(ElementInfo elementInfo, out string dictionaryKey)
            {
                dictionaryKey = null;

                LocalizableAttribute localizable = null;
                if (elementInfo != null && elementInfo.memberInfo != null)
                {
                    object[] attribs = elementInfo.memberInfo.GetCustomAttributes(typeof(LocalizableAttribute), true);
                    if (attribs.Length > 0)
                    {
                        localizable = (LocalizableAttribute)attribs[0];
                        if (localizable.IdentifyByFields != null)
                        {
                            // For a toolbar item that has a ToolTip but no Text, the first
                            // identifying field is set to "ToolTip", so the key comes from the
                            // ToolTip text.
                            if (elementInfo?.memberInfo != null && elementInfo.memberInfo.ToString() == "System.String ToolTip")
                            {
                                var toolbarItem = elementInfo.container as ObjectToolbarItemMetaData;
                                if (toolbarItem != null)
                                {
                                    // If Text isn't set, then the ToolTip will be shown in its place, so put it
                                    // in the Text bucket in the db as well for consistency
                                    if (toolbarItem.Text == null && toolbarItem.ToolTip != null)
                                    {
                                        localizable.IdentifyByFields[0] = "ToolTip";
                                    }
                                }
                            }

                            var sb = new StringBuilder();
                            for (int x = 0; x < localizable.IdentifyByFields.Length; x++)
                            {
                                if (!string.IsNullOrEmpty(localizable.IdentifyByFields[x]))
                                {
                                    // The member is looked up on the declaring type; any member
                                    // that is not a field is treated as a property.
                                    var members = elementInfo.memberInfo.DeclaringType.GetMember(localizable.IdentifyByFields[x]);
                                    if (members.Length > 0)
                                    {
                                        var fi = members[0] as FieldInfo;
                                        if (fi != null)
                                        {
                                            var value = fi.GetValue(elementInfo.container) as string;
                                            if (!string.IsNullOrEmpty(value) && !int.TryParse(value, out _))
                                                sb.Append(value).Append("#");
                                        }
                                        else
                                        {
                                            var value = ((PropertyInfo)members[0]).GetValue(elementInfo.container, null) as string;
                                            if (!string.IsNullOrEmpty(value) && !int.TryParse(value, out _))
                                                sb.Append(value).Append("#");
                                        }
                                    }
                                }
                            }

                            if (sb.Length > 0)
                            {
                                if (sb.ToString().EndsWith("#"))
                                    sb.Length -= 1;
                            }

                            // Yields an empty string, not null, when no identifying value
                            // qualified.
                            dictionaryKey = sb.ToString();
                        }
                    }
                }

                return localizable != null;
            }

            /// <summary>
            /// Gathers the distinct UseObjectName values of every attributed member reached in the
            /// graph.
            /// </summary>
            public static HashSet<string> GetAtrributeReferencedObjectNames(object metaData)
            {
                var objectNames = new HashSet<string>();

                ElementInfo.EnumerateObject(metaData, null,
                    (ElementInfo.Op op, object obj, ElementInfo elementInfo, object param) =>
                    {
                        var overrideObjectName = GetOverrideObjectName(elementInfo);
                        if (!string.IsNullOrEmpty(overrideObjectName))
                            objectNames.Add(overrideObjectName);
                    });
                return objectNames;
            }

            /// <summary>
            /// Reads UseObjectName from the member's LocalizableAttribute; returns null for
            /// elements without a member or without the attribute.
            /// </summary>
            static string GetOverrideObjectName(ElementInfo elementInfo)
            {
                if (elementInfo != null && elementInfo.memberInfo != null)
                {
                    object[] attribs = elementInfo.memberInfo.GetCustomAttributes(typeof(LocalizableAttribute), true);
                    if (attribs.Length > 0)
                    {
                        var localizable = (LocalizableAttribute)attribs[0];
                        return localizable.UseObjectName;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Rebuilds a copy of the graph, in which localizable strings are replaced by their
        /// translations.
        /// </summary>
        internal class LocalizableValuesTranslator
        {
            class StackItem
            {
                public object value;
                public bool localizable;
            }

            Stack<StackItem> m_stack;
            Dictionary<string, string> m_translationTable;
            /// <summary>
            /// Set when the root element (the one with no ElementInfo) is popped; read by
            /// TranslateLocalizableValues.
            /// </summary>
            internal object m_root;

            public LocalizableValuesTranslator(Dictionary<string, string> translationTable)
            {
                m_stack = new Stack<StackItem>();
                m_translationTable = translationTable;
            }

            /// <summary>
            /// Builds the same path the collector produced. A missing key leaves the original
            /// string, and non-strings pass through unchanged.
            /// </summary>
            object TranslateResult(ElementInfo element, object result)
            {
                if (MetaDataLocalization.IsString(result))
                {
                    string stringValue = (string)result;
                    var subPath = MetaDataLocalization.CreatePathProvider(element).GetTranslationPath(element, ItemPathSeparator, stringValue);

                    string translationValue;
                    if (m_translationTable.TryGetValue(subPath, out translationValue))
                        result = translationValue;
                }

                return result;
            }

            /// <summary>
            /// On pop, the rebuilt value is attached to the rebuilt parent below it on the stack by
            /// property setter, field assignment, dictionary Add or list Add. A property without a
            /// public one-parameter setter is skipped, so its value is not copied.
            /// </summary>
            public void HandleElement(ElementInfo.Op op, object value, ElementInfo elementInfo)
            {
                if (op == ElementInfo.Op.PopContainer)
                {
                    StackItem current = m_stack.Pop();

                    if (elementInfo == null)
                    {
                        m_root = current.value;
                        return;
                    }

                    object result = current.value;
                    StackItem container = m_stack.Peek();
                    object parent = container.value;

                    if (elementInfo.memberInfo != null)
                    {
                        if (current.localizable)
                            result = TranslateResult(elementInfo, result);

                        PropertyInfo pi = elementInfo.memberInfo as PropertyInfo;
                        if (pi != null)
                        {
                            MethodInfo setter = pi.GetSetMethod();
                            if (setter != null && setter.GetParameters().Length == 1)
                            {
                                setter.Invoke(parent, new object[] { result });
                            }
                        }
                        else
                        {
                            FieldInfo fi = elementInfo.memberInfo as FieldInfo;
                            fi.SetValue(parent, result);
                        }
                    }
                    else if (elementInfo.dictionaryKey != null)
                    {
                        if (container.localizable)
                            result = TranslateResult(elementInfo, result);

                        IDictionary dictionary = (IDictionary)container.value;
                        dictionary.Add(elementInfo.dictionaryKey, result);
                    }
                    else
                    {
                        if (container.localizable)
                            result = TranslateResult(elementInfo, result);

                        // simple array item
                        IList list = (IList)parent;
                        list.Add(result);
                    }
                }
                else
                {
                    object metaData = value;

                    // Instantiate a new object if necessary
                    if (op != ElementInfo.Op.Primitive)
                    {
                        // Regex needs its pattern, options and timeout at construction, so it is
                        // rebuilt from these instead of created empty.
                        if (value.GetType().ToString() == "System.Text.RegularExpressions.Regex")
                        {
                            var sourceRegex = (System.Text.RegularExpressions.Regex)value;
                            metaData = new System.Text.RegularExpressions.Regex(sourceRegex.ToString(), sourceRegex.Options, sourceRegex.MatchTimeout);
                        }
                        else
                        {
                            try
                            {
                                // If the type cannot be created, the original object is pushed as
                                // non-localizable, so its children are written back into the
                                // original instance.
                                metaData = Activator.CreateInstance(value.GetType());
                            }
                            catch (Exception x)
                            {
                                _logger.LogError("HandleElement Exception : ", x);
                                m_stack.Push(new StackItem()
                                {
                                    value = value,
                                    localizable = false
                                });
                                return;
                            }
                        }
                    }

                    // Unlike the collector, the flag depends only on the attribute and the
                    // provider, with no dictionary key computed.
                    bool localizable = elementInfo != null && elementInfo.memberInfo != null
                        && elementInfo.memberInfo.GetCustomAttributes(typeof(LocalizableAttribute), true).Length > 0;

                    if (localizable)
                        localizable = MetaDataLocalization.CreatePathProvider(elementInfo).ShouldLocalize(elementInfo);

                    m_stack.Push(new StackItem()
                    {
                        value = metaData,
                        localizable = localizable
                    });
                }
            }
        }

        /// <summary>
        /// Default provider: the path is the ElementInfo path string, with list items named through
        /// GetElementName.
        /// </summary>
        class ElementPathProvider
        {
            public static readonly ElementPathProvider Instance = new ElementPathProvider();

            protected ElementPathProvider()
            {
            }

            public virtual bool ShouldLocalize(ElementInfo element)
            {
                return true;
            }

            public virtual string GetTranslationPath(ElementInfo element, string itemSeparator, string value)
            {
                return ElementInfo.GetPathString(element, MetaDataLocalization.ItemPathSeparator, MetaDataLocalization.GetElementName);
            }
        }

        /// <summary>
        /// Used for elements inside expression trees, where only arguments of a local() function
        /// call are translated.
        /// </summary>
        class R1ExpressionPathProvider : ElementPathProvider
        {
            public static readonly R1ExpressionPathProvider Instance = new R1ExpressionPathProvider();

            private R1ExpressionPathProvider()
            {
            }

            public override bool ShouldLocalize(ElementInfo element)
            {
                // The grandparent's container must be a FunctionNode named "local", compared
                // ignoring case.
                ElementInfo temp = element.parent;
                if (temp != null)
                    temp = temp.parent;

                if (temp == null)
                    return false;

                ExpressionMetaData.FunctionNode keyNode = temp.container as ExpressionMetaData.FunctionNode;
                if (keyNode != null && string.Equals(keyNode.FunctionName, "local", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Climbs to the nearest element whose member is of type ExpressionMetaData. If the
            /// element's own member carries the attribute, declared on that member rather than
            /// inherited, the key is that expression's path plus "/$/" plus the text itself, for
            /// example "Expr0/$/Hello". Equal texts within one expression therefore share a
            /// translation.
            /// </summary>
            public override string GetTranslationPath(ElementInfo element, string itemSeparator, string value)
            {
                ElementInfo parent = element;
                bool exprDetected = IsExpression(parent);
                while (parent != null && !exprDetected)
                {
                    parent = parent.parent;
                    exprDetected = IsExpression(parent);
                }

                if (exprDetected)
                {
                    object[] attribs = element.memberInfo.GetCustomAttributes(typeof(LocalizableAttribute), false);
                    if (attribs.Length > 0)
                    {
                        // Expr0/$/E/F/G.
                        return base.GetTranslationPath(parent, itemSeparator, value) + "/$/" + value;
                    }
                }

                return base.GetTranslationPath(element, itemSeparator, value);
            }

            /// <summary>
            /// Checks the declared field or property type, not the runtime value.
            /// </summary>
            private static bool IsExpression(ElementInfo elementInfo)
            {
                if (elementInfo == null)
                    return false;

                Type type = null;
                FieldInfo fi = elementInfo.memberInfo as FieldInfo;
                if (fi != null)
                {
                    type = fi.FieldType;
                }
                else
                {
                    PropertyInfo pi = elementInfo.memberInfo as PropertyInfo;
                    if (pi != null)
                        type =  pi.PropertyType;
                }

                return type == typeof(ExpressionMetaData);
            }

        }

        /// <summary>
        /// Exact type match; null and non-string objects give false.
        /// </summary>
        static bool IsString(object s)
        {
            return s != null && s.GetType() == typeof(string);
        }

        /// <summary>
        /// For a list, a child with identifying fields is named by its dictionary key, e.g.
        /// "Save#Main", so the path does not depend on its position in the list.
        /// </summary>
        static string GetElementName(ElementInfo elementInfo, ElementInfo child)
        {
            string dictionaryKey;
            if (elementInfo.IsList && child != null && LocalizableValuesCollector.IsLocalizable(child, out dictionaryKey)
                 && dictionaryKey != null)
            {
                return dictionaryKey;
            }

            return elementInfo.GetElementName();
        }

        // if last item is an expression, add items to its path, otherwise use regular provider

        static ElementPathProvider CreatePathProvider(ElementInfo element)
        {
            // The choice depends only on whether the element's container is an expression node.
            if (element.container is ExpressionMetaData.ExpressionNode)
                return R1ExpressionPathProvider.Instance;

            return ElementPathProvider.Instance;
        }

        /// <summary>
        /// Returns every localizable string in the graph in enumeration order; the object itself is
        /// not modified.
        /// </summary>
        public static System.Collections.Generic.List<LocalizedPropertyInfo> CollectLocalizableValues(object o)
        {
            var collector = new LocalizableValuesCollector();
            ElementInfo.EnumerateObject(o, collector,
                (ElementInfo.Op op, object value, ElementInfo elementInfo, LocalizableValuesCollector param) =>
                {
                    param.HandleElement(op, value, elementInfo);
                });
            return collector.m_result;
        }

        /// <summary>
        /// Returns the rebuilt root rather than changing the input, except where an object could
        /// not be instantiated.
        /// </summary>
        public static object TranslateLocalizableValues(string languageId, object o, Dictionary<string, string> translationTable)
        {
            if (languageId == TestLanguageId)
                translationTable = CreateTestTranslationTable(o);

            var translator = new LocalizableValuesTranslator(translationTable);
            ElementInfo.EnumerateObject(o, translator,
                (ElementInfo.Op op, object value, ElementInfo elementInfo, LocalizableValuesTranslator param) =>
                {
                    param.HandleElement(op, value, elementInfo);
                });
            return translator.m_root;
        }

        /// <summary>
        /// Maps each collected path to "Y", except the paths "No" and "Cancel", which map to "N"
        /// and "C"; a repeated path keeps the last value written.
        /// </summary>
        static Dictionary<string, string> CreateTestTranslationTable(object o)
        {
            var list = MetaDataLocalization.CollectLocalizableValues(o);
            var table = new Dictionary<string, string>();

            foreach (var item in list)
            {
                string translation;

                if (item.PropertyPath == "No")
                    translation = "N";
                else if (item.PropertyPath == "Cancel")
                    translation = "C";
                else
                    translation = "Y";

                table[item.PropertyPath] = translation;
            }

            return table;
        }
    }
}
