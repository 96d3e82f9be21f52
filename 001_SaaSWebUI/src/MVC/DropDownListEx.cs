/*
 * An HtmlHelper extension that renders a drop-down list for a model property and adds the disabled
 * attribute when canEdit is false.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc.Html;
using System.Linq.Expressions;
using System.Web.Mvc;
using Uno.Authentication;

namespace SaaS.WebUI.MVC
{
    public static class DropDownListEx
    {
        public static MvcHtmlString DisabledDropDownListFor<TModel, TProperty>(
    this HtmlHelper<TModel> html,
    Expression<Func<TModel, TProperty>> expression,
    IEnumerable<SelectListItem> values,
    string cssClass, bool canEdit)
        {
            // Browsers do not submit disabled selects, so when editing is off the bound property
            // receives no value from the form.
            if (!canEdit)
            {
                return html.DropDownListFor(expression, values, new { @class = cssClass, disabled = "disabled" });
            }
            return html.DropDownListFor(expression, values, new { @class = cssClass });
        }
    }
}
