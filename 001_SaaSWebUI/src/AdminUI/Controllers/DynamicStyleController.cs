/*
 * Reads dynamic style rows from the styles table, turns them into CSS text, and reports which
 * grids refer to each style. SelectStyles runs CreateStyleQuery and maps each row with MapRecord
 * into a DynamicStyleDefinition. The selector and declaration text of each definition come from
 * GetCssSelector and GetCSSStyleString, which GetDynamicCSSFile assembles into one stylesheet.
 * Usage is found by parsing every grid's column and row formatting expressions and walking the
 * trees for string literals equal to a lowercased style name. GetDynamicStyleUsageSimple returns
 * style-to-grid lists for the admin list, while GetDynamicStylesStats also records the column and
 * expression of every match.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using DataLayer;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared;
using SaaS.WebUI.Exceptions;
using ServiceManager.Logging;

namespace SaaS.WebUI.AdminUI.Controllers
{
    /// <summary>
    /// One row of the styles table; UsedIn is not read from the table but filled by
    /// GetDynamicStylesStringList from the expression scan.
    /// </summary>
    public class DynamicStyleDefinition
    {
        public string Name;
        public string Description;
        public DateTime? LastModified;
        public string ModifiedBy;
        public string Definition;
        /// <summary>
        /// Comma-separated grid names such as "Orders, Invoices"; MapRecord leaves it null.
        /// </summary>
        public string UsedIn;
        public bool IsBradalinOwned;
        public string SelectorFormat;
        public string MediaQuery;
        public DynamicStylePurpose Purpose;
        /// <summary>
        /// Lowercases both Name and SelectorFormat. With no format, Name "Warn" gives ".warn"; with
        /// format "TR.{0} td" it gives "tr.warn td".
        /// </summary>
        public string GetCssSelector()
        {
            string name = Name.ToLower();
            if (String.IsNullOrEmpty(SelectorFormat))
                return String.Format(".{0}", name);
            else
            {
                var selector = SelectorFormat.ToLower();
                string s = String.Format(selector, name);
                // A format without a placeholder comes back from String.Format unchanged, so
                // equality with the input means Name was not substituted and the definition is
                // rejected.
                if (s == selector)
                {
                    throw new UserInterfaceException(S._E("Selector format string should contain \"{0}\" placeholder for the \"Name\" property to be substituted."));
                }
                return s;
            }

        }
        /// <summary>
        /// Definition is a JSON object of CSS properties, so {"color":"red"} becomes "color:red
        /// !important; ".
        /// </summary>
        public string GetCSSStyleString()
        {
            try
            {
                var styleDictionary = JsonObject.JsonToDictionary(Definition);
                var styles = new StringBuilder();
                foreach (var key in styleDictionary)
                {
                    styles.Append(System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1} !important; ", key.Key, key.Value.ToString()));  // need "!important;" because bootstrap is placing its css styles in the global style sheet
                }
                return styles.ToString();
            }
            catch
            {
                // Any failure while parsing or formatting yields an empty declaration list instead
                // of an exception, so one bad definition only produces an empty rule body.
                return string.Empty;
            }
        }
        /// <summary>
        /// Fixed positional layout for the admin list. Index 0 is Name, which
        /// GetDynamicStylesStringList sorts on; LastModified uses current-culture formatting, the
        /// flag becomes "true" or "false", and Purpose becomes its integer value.
        /// </summary>
        public object[] ToArray()
        {
            return new object[] {
                                Name, // used for both ids (hidden & dom)
                                Name,
                                Description,
                                LastModified == null ? string.Empty : LastModified.ToString(),
                                ModifiedBy,
                                Definition,
                                IsBradalinOwned.ToString().ToLower(),
                                UsedIn,
                                SelectorFormat,
                                (int)Purpose,
                                MediaQuery 
                           };
        }
    }
    public static partial class DynamicStyleController
    {
        /// <summary>
        /// Shared by all static methods for logging scan and expression errors.
        /// </summary>
        private static ServiceManager.Logging.LogAccess _logAccess = new ServiceManager.Logging.LogAccess();
        /// <summary>
        /// Expressions are parsed in the grid evaluation context because only grid column and row
        /// formatting expressions are scanned.
        /// </summary>
        const ExpressionFunction.EvalContext EvalContext = ExpressionFunction.EvalContext.Grid;

        /// <summary>
        /// Rows are mapped into the list while the connection is open, so nothing reads from the
        /// query after the using block disposes it. A null where returns every style.
        /// </summary>
        private static List<DynamicStyleDefinition> SelectStyles(ISessionContext context, Expression<Func<Record, Boolean>> where = null)
        {
            var result = new List<DynamicStyleDefinition>();
            using (var conn = new Connection(context))
            {
                var query = CreateStyleQuery(conn);
                if (where != null)
                {
                    query.AddWhere(where);
                }
                foreach (var row in query)
                {
                    result.Add(MapRecord(row));
                }

            }
            return result;
        }
        /// <summary>
        /// The field names read here must match those added in CreateStyleQuery. A null flag column
        /// reads as false, and a null Purpose reads as value 0.
        /// </summary>
        private static DynamicStyleDefinition MapRecord(Record r)
        {
            return new DynamicStyleDefinition
            {
                Name = r.tf["Name"].FetchString(),
                Description = r.tf["Description"].FetchString(),
                SelectorFormat = r.tf["SelectorFormat"].FetchString(),
                LastModified = (DateTime)r.tf["LastModified"],
                ModifiedBy = r.tf["ModifiedBy"].FetchString(),
                Definition = r.tf["Definition"].FetchString(),
                IsBradalinOwned = !r.tf["IsBradalinOwned"].IsNull() && r.tf["IsBradalinOwned"].FetchBool().Value,
                Purpose = (DynamicStylePurpose)r.tf["Purpose"].FetchInt().GetValueOrDefault(),
                MediaQuery = r.tf["MediaQuery"].FetchString()
            };
        }
        public static List<DynamicStyleDefinition> GetAllDynamicStyles(ISessionContext context)
        {
            return SelectStyles(context);
        }
        /// <summary>
        /// Selects all nine style columns from the styles table with no filter or ordering;
        /// SelectStyles adds any filter.
        /// </summary>
        private static Query CreateStyleQuery(DataLayer.IConnection connection)
        {
            Query query = new Query();
            query.Connection = connection;
            query.AddTable("Bradalin_def_styles");
            query.AddFields("Name", "Description", "SelectorFormat", "LastModified", "ModifiedBy", "Definition", "IsBradalinOwned",
             "Purpose", "MediaQuery");
            return query;
        }

        /// <summary>
        /// Returns one ToArray row per style, sorted by name. Names are lowercased before the usage
        /// scan because CheckExpressionNode lowercases literals before matching them.
        /// </summary>
        public static List<Object[]> GetDynamicStylesStringList(ISessionContext context)
        {
            var styles = new List<Object[]>();
            var l = SelectStyles(context);
            var styleNames = l.Select(d => d.Name?.ToLower()).ToList();

            try
            {
                var styleGrids = GetDynamicStyleUsageSimple(context, styleNames);
                foreach (DynamicStyleDefinition def in l)
                {
                    var styleKey = def.Name?.ToLower();
                    if (styleKey != null && styleGrids.ContainsKey(styleKey))
                    {
                        def.UsedIn = String.Join(", ", styleGrids[styleKey]);
                    }
                    styles.Add(def.ToArray());
                }
            }
            catch (NullReferenceException ex)
            {
                // After this is logged the loop has stopped: if the scan threw, the result is
                // empty; if the loop threw, styles not yet added are missing.
                _logAccess.LogError("DynamicStyleError", SubSystemID.GridControl, new LoggingContext(context.ApplicationID()), ex, String.Format("GetDynamicStyles {0}", ex.InnerException == null? string.Empty : ex.InnerException.StackTrace), null);
            }
            // Culture-sensitive comparison of the Name at index 0. List.Sort is unstable, so equal
            // names may come back in any order.
            styles.Sort(delegate (Object[] a, Object[] b)
            {
                return a[0].ToString().CompareTo(b[0].ToString());
            });
            return styles;
        }

        /// <summary>
        /// Returns an empty string when no definition is found for the name or when its JSON cannot
        /// be turned into CSS.
        /// </summary>
        public static string GetDynamicCSS(ISessionContext context, string Name)
        {
            var style = GetDynamicStyleDefinition(context, Name);
            if(style != null)
            {
                return style.GetCSSStyleString();
            }
            return string.Empty;
        }

        public static string GetDynamicCSSFile(ISessionContext context)
        {
            var definitions = GetAllDynamicStyles(context);
            var css = new StringBuilder();
            // Each distinct MediaQuery yields one @media block. Null and empty queries form
            // separate groups, and both are written at the top level.
            var groupedByMediaQuery = definitions.GroupBy(d => d.MediaQuery);
            foreach (var mediaQueryGroup in groupedByMediaQuery)
            {
                var mediaQuery = mediaQueryGroup.Key;
                if (!String.IsNullOrEmpty(mediaQuery))
                {
                    // A query already starting with "(" is used as is; otherwise it is wrapped, so
                    // "max-width: 600px" becomes "@media (max-width: 600px) {".
                    bool noBreckets = mediaQuery.StartsWith("(");
                    string bregin = "(";
                    string end = ")";
                    if (noBreckets)
                    {
                        bregin = end = "";
                    }
                    css.Append($"@media {bregin}{mediaQuery}{end} {{");
                }

                // Each style emits two rules with the same declarations, one for the selector and
                // one for .summary-link elements inside it, e.g. ".warn{color:red !important; }
                // .warn .summary-link {color:red !important; } ".
                foreach (var definition in mediaQueryGroup)
                {
                    css.Append(definition.GetCssSelector());
                    css.Append("{");
                    css.AppendFormat("{0}", definition.GetCSSStyleString());
                    css.Append("} ");
                    css.AppendFormat("{0} .summary-link ", definition.GetCssSelector());

                    css.Append("{");
                    css.AppendFormat("{0}", definition.GetCSSStyleString());
                    css.Append("} ");
                }

                // Closes the @media block opened above, using the same emptiness test so braces
                // stay balanced.
                if (!String.IsNullOrEmpty(mediaQuery))
                {
                    css.Append('}');
                }
            }
            return css.ToString();
        }

        /// <summary>
        /// Writes the editable columns for an insert or update. LastModified is stamped with the
        /// server's local time, while ModifiedBy and UsedIn are not set here.
        /// </summary>
        private static void UpdateRecord(InsertUpdate ins, DynamicStyleDefinition definition)
        {
            ins.SetValue("Name", definition.Name);
            ins.SetValue("Description", definition.Description);
            ins.SetValue("Definition", definition.Definition);
            ins.SetValue("SelectorFormat", definition.SelectorFormat);
            ins.SetValue("LastModified", DateTime.Now);
            ins.SetValue("IsBradalinOwned", definition.IsBradalinOwned);
            ins.SetValue("Purpose", (int)definition.Purpose);
            ins.SetValue("MediaQuery", definition.MediaQuery);
        }
        /// <summary>
        /// Depth-first walk that adds to res each literal's lowercased string form when
        /// stylesToBeChecked contains it. Only literals can match, so a style name assembled from
        /// other nodes is not found. Example: a condition whose WhenTrue literal is "Warn" adds
        /// "warn" when the set holds "warn".
        /// </summary>
        private static void CheckExpressionNode(IExpressionNode node, HashSet<string> stylesToBeChecked, HashSet<string> res)
        {
            // Node kinds not listed here match no case and contribute nothing.
            switch (node.Kind)
            {
                case ExpressionMetaData.NodeKind.Binary:
                    {
                        CheckExpressionNode(((IBinaryNode)node).Left, stylesToBeChecked, res);
                        CheckExpressionNode(((IBinaryNode)node).Right, stylesToBeChecked, res);
                        break;
                    }
                case ExpressionMetaData.NodeKind.Condition:
                    {
                        CheckExpressionNode(((IConditionNode)node).Condition, stylesToBeChecked, res);
                        CheckExpressionNode(((IConditionNode)node).WhenTrue, stylesToBeChecked, res);
                        CheckExpressionNode(((IConditionNode)node).WhenFalse, stylesToBeChecked, res);
                        break;
                    }
                case ExpressionMetaData.NodeKind.Function:
                    {
                        foreach(var arg in ((IFunctionNode)node).Arguments)
                        {
                            CheckExpressionNode(arg, stylesToBeChecked, res);
                        }

                        break;
                    }
                case ExpressionMetaData.NodeKind.Literal:
                    {
                        ILiteralNode literalNode = (ILiteralNode)node;
                        if (literalNode.Value != null && stylesToBeChecked.Contains(literalNode.Value.ToString().ToLower()))
                        {
                            res.Add(literalNode.Value.ToString().ToLower());
                        }
                        break;
                    }
                case ExpressionMetaData.NodeKind.PlaceHolder:
                    {
                        CheckExpressionNode(((IPlaceHolderNode)node).Argument, stylesToBeChecked, res);
                        break;
                    }
                case ExpressionMetaData.NodeKind.Unary:
                    {
                        CheckExpressionNode(((IUnaryNode)node).Arg, stylesToBeChecked, res);
                        break;
                    }
            }
        }
        /// <summary>
        /// A parse that reports errors through cstatus returns an empty set; exceptions thrown by
        /// the parser reach the caller, which logs them.
        /// </summary>
        private static HashSet<string> CheckExpression(string expression, ExpressionStatus.Status cstatus, HashSet<string> stylesToBeChecked)
        {
            var result = new HashSet<string>();

            var parseRes = DataLayer.ExpressionParser2.ParseExpression(expression, cstatus);
            if (cstatus.Ok())
            {
                CheckExpressionNode(parseRes.Tree, stylesToBeChecked, result);
            }

            return result;
        }
        /// <summary>
        /// Maps each matched lowercased style name to the distinct names of grids using it, in
        /// TableRef-then-Name order; unused styles get no key. The names must already be lowercase
        /// to match.
        /// </summary>
        public static Dictionary<string, List<string>> GetDynamicStyleUsageSimple(ISessionContext context, List<string> names)
        {
            var res = new Dictionary<string, List<string>>();

            foreach (var grid in Meta.Readonly.GetAll<IGridMetaData>(context).OrderBy(t => t.TableRef).ThenBy(t => t.Name))
            {
                var tstyles = new HashSet<string>(names);
                // Each grid gets its own status built for its TableRef, so its expressions are
                // parsed against that table.
                ExpressionStatus.Status cstatus = new ExpressionStatus.Status(context, grid.TableRef, null, null, null) { functionEvalContext = EvalContext, doDetailedValidation = false };

                foreach (var column in grid.Columns)
                {
                    if (!String.IsNullOrWhiteSpace(column.FormattingExpr))
                    {
                        HashSet<string> foundStyles = new HashSet<string>();
                        // A failing expression is logged and counted as using no styles, and the
                        // scan moves on to the next column.
                        try
                        {
                            foundStyles = CheckExpression(column.FormattingExpr, cstatus, tstyles);
                        }
                        catch (Exception)
                        {
                            _logAccess.LogError("DynamicStyleError", SubSystemID.GridControl, new LoggingContext(context.ApplicationID()), String.Format("List {0} column {1} has incorect formatting expression: {2}", grid.Name, column.Name, column.FormattingExpr), null);
                        }

                        if (foundStyles.Count > 0)
                        {
                            foreach (var ffound in foundStyles)
                            {
                                if (!res.ContainsKey(ffound))
                                {
                                    res.Add(ffound, new List<string>());
                                }
                                // A grid is listed once per style even when several columns or the
                                // row expression use that style.
                                if (!res[ffound].Contains(grid.Name))
                                {
                                    res[ffound].Add(grid.Name);
                                }
                            }
                        }
                    }
                }

                // The row formatting expression is checked like the column expressions and adds to
                // the same grid lists.
                if (!String.IsNullOrWhiteSpace(grid.RowFormattingExpr))
                {
                    HashSet<string> foundStyles = new HashSet<string>();
                    try
                    {
                        foundStyles = CheckExpression(grid.RowFormattingExpr, cstatus, tstyles);
                    }
                    catch (Exception)
                    {
                        _logAccess.LogError("DynamicStyleError", SubSystemID.GridControl, new LoggingContext(context.ApplicationID()), String.Format("List {0} has incorect row formatting expression: {1}", grid.Name,  grid.RowFormattingExpr), null);
                    }

                    if (foundStyles.Count > 0)
                    {
                        foreach (var ffound in foundStyles)
                        {
                            if (!res.ContainsKey(ffound))
                            {
                                res.Add(ffound, new List<string>());
                            }
                            if (!res[ffound].Contains(grid.Name))
                            {
                                res[ffound].Add(grid.Name);
                            }
                        }
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Accumulates usage for one style. Grids is keyed by grid name so that matches within one
        /// grid share an entry.
        /// </summary>
        internal class DynamicStyleStatistics {
            internal string StyleName;
            internal Dictionary<string, GridDynamicStyleStatistics> Grids = new Dictionary<string, GridDynamicStyleStatistics>();
            /// <summary>
            /// Pairs the style's original-case name with a list of its grid entries for the result.
            /// </summary>
            internal object Normalize() {
                var gr = new List<GridDynamicStyleStatistics>();
                foreach(var g in Grids.Values) {
                    gr.Add(g);
                }
                return new global::StyleGrids<string, List<GridDynamicStyleStatistics>>(StyleName, gr);
            }
        }
        public class GridDynamicStyleStatistics {
            public string GridName;
            public List<GridColumnDynamicStyleStatistic> Columns = new List<GridColumnDynamicStyleStatistic>();
        }
        /// <summary>
        /// One matching expression; ColumnName is "Row" when the match is in a grid's row
        /// formatting expression.
        /// </summary>
        public class GridColumnDynamicStyleStatistic {
            public string ColumnName;
            public string Expression;
        }

        /// <summary>
        /// Unlike GetDynamicStyleUsageSimple, this keeps every match with its column and
        /// expression, and it includes styles used nowhere with an empty grid list. The whole scan
        /// runs while the connection is open.
        /// </summary>
        public static object GetDynamicStylesStats(ISessionContext context) {
            Dictionary<string, DynamicStyleStatistics> stats = new Dictionary<string, DynamicStyleStatistics>();
            using(var conn = new Connection(context)) {
                var query = new Query();
                query.Connection = conn;
                query.AddTable("Bradalin_def_styles");
                query.AddFields("Name");
                foreach(var name in query.Select(r => r.tf["Name"].FetchString())) {
                    // Keys are lowercased, so two stored names differing only in case make Add
                    // throw ArgumentException.
                    stats.Add(name.ToLower(), new DynamicStyleStatistics() { StyleName = name});
                }

                foreach (var grid in Meta.Readonly.GetAll<IGridMetaData>(context).OrderBy(t => t.TableRef).ThenBy(t => t.Name))
                {
                    var tstyles = new HashSet<string>(stats.Keys);
                    ExpressionStatus.Status cstatus = new ExpressionStatus.Status(context, grid.TableRef, null, null, null) { functionEvalContext = EvalContext, doDetailedValidation = false };
                    foreach (var column in grid.Columns)
                    {
                        // IsNullOrEmpty lets whitespace-only expressions through to the parser
                        // here, whereas the simple scan skips them.
                        if (!String.IsNullOrEmpty(column.FormattingExpr)){
                            HashSet<string> foundStyles = new HashSet<string>();
                            try
                            {
                                foundStyles = CheckExpression(column.FormattingExpr, cstatus, tstyles);
                            }
                            catch (Exception)
                            {
                                _logAccess.LogError("DynamicStyleError", SubSystemID.GridControl, new LoggingContext(context.ApplicationID()), String.Format("List {0} column {1} has incorect formatting expression: {2}", grid.Name, column.Name, column.FormattingExpr), null);
                            }
                            if(foundStyles.Count > 0) {
                                foreach(var ffound in foundStyles) {
                                    // Every found name comes from tstyles, which holds the keys of
                                    // stats, so this lookup always finds an entry.
                                    var style = stats[ffound];
                                    if (!style.Grids.ContainsKey(grid.Name)) {
                                        style.Grids.Add(grid.Name, new GridDynamicStyleStatistics() { GridName = grid.Name });
                                    }
                                    // Entries are not deduplicated: a style used in three columns
                                    // of one grid produces three column entries under that grid.
                                    style.Grids[grid.Name].Columns.Add(new GridColumnDynamicStyleStatistic() { ColumnName = column.Name, Expression = column.FormattingExpr });
                                }
                            }
                        }
                    }
                    if(!String.IsNullOrEmpty(grid.RowFormattingExpr)) {
                        HashSet<string> foundStyles = new HashSet<string>();
                        try
                        {
                            foundStyles = CheckExpression(grid.RowFormattingExpr, cstatus, tstyles);
                        }
                        catch (Exception)
                        {
                            _logAccess.LogError("DynamicStyleError", SubSystemID.GridControl, new LoggingContext(context.ApplicationID()), String.Format("List {0} has incorect row formatting expression: {1}", grid.Name, grid.RowFormattingExpr), null);
                        }
                        if(foundStyles.Count > 0) {
                            foreach(var ffound in foundStyles) {
                                var style = stats[ffound];
                                if (!style.Grids.ContainsKey(grid.Name)) {
                                    style.Grids.Add(grid.Name, new GridDynamicStyleStatistics() { GridName = grid.Name });
                                }
                                // The row expression is recorded under the column name "Row".
                                style.Grids[grid.Name].Columns.Add(new GridColumnDynamicStyleStatistic() { ColumnName = "Row", Expression = grid.RowFormattingExpr });
                            }
                        }

                    }
                }
            }

            // Produces one normalized object per style, in the dictionary's enumeration order.
            return stats.Select(kvp => kvp.Value.Normalize()).ToList();
        }
    }
}
