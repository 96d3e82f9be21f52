/*
 * Resolves field references against a service request's parameters, taking each parameter's
 * strDefaultValue as the field's value. The constructor indexes the named parameters of the given
 * categories by name, ignoring case; ParseExepressions expands each trigger list transitively and
 * SetDefaultValues fills empty display values, both changing the caller's parameter objects in
 * place. GetValue, GetStringValue and ToSQLExpression answer through Find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DataLayer;
using HEAT.ServiceCatalog.Models.ServiceReq;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.ServiceCatalog.Validation
{
    public class RequestFieldResolver : IFieldResolver, IDisposable
    {
        private readonly Dictionary<string, scServiceReqTemplateParam> _parameters =
            new Dictionary<string, scServiceReqTemplateParam>(StringComparer.OrdinalIgnoreCase);

        private RequestFieldResolver(ISessionContext context, IConnection connection, string userId, string requestId,
            IEnumerable<scServiceReqTemplateParamCategory> categories)
        {
            Context = context;
            Connection = connection;
            UserId = userId;
            Id = requestId;
            Categories = categories == null ? new List<scServiceReqTemplateParamCategory>() : categories.ToList();
            // Null categories, null parameter lists and null or unnamed parameters are skipped; a
            // later parameter with a duplicate name replaces the earlier one.
            foreach (var parameter in Categories.Where(c => c != null && c.lstParameters != null).SelectMany(c => c.lstParameters))
            {
                if (parameter != null && !string.IsNullOrEmpty(parameter.strName))
                    _parameters[parameter.strName] = parameter;
            }
        }

        /// <summary>
        /// The only way to build one, since the constructor is private.
        /// </summary>
        public static RequestFieldResolver Create(ISessionContext context, IConnection connection, string userId, string requestId,
            List<scServiceReqTemplateParamCategory> categories)
        {
            return new RequestFieldResolver(context, connection, userId, requestId, categories);
        }

        public ISessionContext Context { get; private set; }

        public IConnection Connection { get; private set; }

        public string UserId { get; private set; }

        public List<scServiceReqTemplateParamCategory> Categories { get; private set; }

        public string TableKey
        {
            get { return "ServiceReq#"; }
        }

        public string Id { get; private set; }

        public void ParseExepressions(bool withDependenciesPropagation = true)
        {
            foreach (var parameter in _parameters.Values)
            {
                // Splits on commas and semicolons, trims, drops blanks and case-insensitive
                // duplicates: " A; b ,a,,C" gives A, b, C; null or empty gives an empty list.
                parameter.triggerFields = string.IsNullOrEmpty(parameter.strTriggerFields)
                    ? new List<string>()
                    : parameter.strTriggerFields.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(f => f.Trim()).Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }

            if (!withDependenciesPropagation)
                return;

            // Repeats passes until one adds nothing, giving each parameter the triggers of its
            // triggers: X triggers Y and Y triggers Z, so X gains Z. A parameter never gains its
            // own name, and only already listed names can be added, so the loop ends.
            var changed = true;
            while (changed)
            {
                changed = false;
                foreach (var parameter in _parameters.Values)
                {
                    // Iterates a copy because names are appended to this same list inside the
                    // loop.
                    foreach (var trigger in parameter.triggerFields.ToList())
                    {
                        scServiceReqTemplateParam source;
                        if (!_parameters.TryGetValue(trigger, out source) || source.triggerFields == null)
                            continue;
                        foreach (var inherited in source.triggerFields)
                        {
                            if (!string.Equals(inherited, parameter.strName, StringComparison.OrdinalIgnoreCase)
                                && !parameter.triggerFields.Contains(inherited, StringComparer.OrdinalIgnoreCase))
                            {
                                parameter.triggerFields.Add(inherited);
                                changed = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The pure display value falls back to the display value after that one is filled, so
        /// default "5" with both empty gives "5" for all three. A null default is skipped; an empty
        /// one is still copied.
        /// </summary>
        public void SetDefaultValues()
        {
            foreach (var parameter in _parameters.Values)
            {
                if (parameter.strDefaultValue == null)
                    continue;
                if (string.IsNullOrEmpty(parameter.strDefaultDisplayValue))
                    parameter.strDefaultDisplayValue = parameter.strDefaultValue;
                if (string.IsNullOrEmpty(parameter.strDefaultPureDisplayValue))
                    parameter.strDefaultPureDisplayValue = parameter.strDefaultDisplayValue;
            }
        }

        /// <summary>
        /// The value is embedded as an object constant, so the expression reads no column; an
        /// unknown field gives a null constant.
        /// </summary>
        public Expression ToSQLExpression(string fieldRef, ParameterExpression lambdaParam)
        {
            return Expression.Constant(GetValue(fieldRef), typeof(object));
        }

        /// <summary>
        /// Null when no parameter matches the reference.
        /// </summary>
        public object GetValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            var parameter = Find(fieldRef);
            return parameter == null ? null : parameter.strDefaultValue;
        }

        public string GetStringValue(string fieldRef, ExpressionEvals expressionEvals = null)
        {
            var value = GetValue(fieldRef, expressionEvals);
            return value == null ? null : value.ToString();
        }

        public IFieldMetaData GetFieldMetaData(string fieldRef)
        {
            return null;
        }

        /// <summary>
        /// Clears the Connection property only; Dispose is not called on the connection.
        /// </summary>
        public void Dispose()
        {
            Connection = null;
        }

        /// <summary>
        /// Example: " $(Req.Amount) " is trimmed, unwrapped to Req.Amount and, as no parameter has
        /// that full name, cut to Amount. A dotted name matching a parameter whole is kept. Empty
        /// input or "$()" finds nothing.
        /// </summary>
        private scServiceReqTemplateParam Find(string fieldRef)
        {
            if (string.IsNullOrEmpty(fieldRef))
                return null;
            var name = fieldRef.Trim();
            if (name.StartsWith("$(") && name.EndsWith(")"))
                name = name.Substring(2, name.Length - 3);
            var dot = name.LastIndexOf('.');
            if (dot >= 0 && !_parameters.ContainsKey(name))
                name = name.Substring(dot + 1);
            scServiceReqTemplateParam parameter;
            return _parameters.TryGetValue(name, out parameter) ? parameter : null;
        }
    }
}
