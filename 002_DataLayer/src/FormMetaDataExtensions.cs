/*
 * Produces a copy of form metadata whose form, control and cell expressions have been run through
 * an IExpressionPreparer for the current session. PrepareExpressions clones the form, wraps the
 * preparer and context in one delegate, applies it to the three form-level style expressions, and
 * then hands each control and each cell to a helper. Controls get their common expressions
 * prepared first and then those of their concrete subtype. Cell style expressions are held as
 * text, so they are parsed, prepared and printed back to a string, and text that fails to parse is
 * kept as it was.
 */
using System;
using DataLayer.Expressions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1;

namespace DataLayer
{
    public static class FormMetaDataExtensions
    {
        /// <summary>
        /// Returns null for a null form; otherwise the result is a new FormMetaData, and the
        /// changes below are made on it rather than on form itself.
        /// </summary>
        public static FormMetaData PrepareExpressions(this IFormMetaData form, ISessionContext context, IExpressionPreparer expressionPreparer)
        {
            if(form == null)
            {
                return null;
            }

            // The cast throws InvalidCastException if form does not implement ICloneable or its
            // clone is not a FormMetaData.
            FormMetaData actualForm = (FormMetaData)((ICloneable)form).Clone();

            // The delegate captures context, so the helpers need only this one function to prepare
            // any expression; what a null expression turns into is up to the preparer.
            Func<IExpressionMetaData, ExpressionMetaData> prepare = (IExpressionMetaData expression) => expressionPreparer.PrepareExpression(expression, context);

            actualForm.DefaultControlLabelStyleExpression = prepare(actualForm.DefaultControlLabelStyleExpression);
            actualForm.DefaultControlStyleExpression = prepare(actualForm.DefaultControlStyleExpression);
            actualForm.FormStyleExpression = prepare(actualForm.FormStyleExpression);

            if (actualForm.Controls != null)
            {
                // Only the values of the Controls dictionary are visited; each control object is
                // changed in place.
                foreach (var control in actualForm.Controls.Values)
                {
                    // The returned control is ignored because the helper edits the object it is
                    // given.
                    PrepareControlExpressions(control, prepare);
                }
            }

            if (actualForm.Cells != null)
            {
                foreach(var cell in actualForm.Cells)
                {
                    // The form's TableRef is passed so the cell's text expression can be parsed
                    // against the form's table.
                    PrepareCellExpressions(cell, actualForm.TableRef, context, prepare);
                }
            }



            return actualForm;
        }

        /// <summary>
        /// Returns null for a null control, otherwise the same instance after its expressions were
        /// replaced.
        /// </summary>
        private static FormControlMetaData PrepareControlExpressions(FormControlMetaData control, Func<IExpressionMetaData, ExpressionMetaData> prepare)
        {
            if(control == null)
            {
                return null;
            }

            // These four expressions are prepared for every control type before the subtype checks
            // below.
            control.DisabledExpression = prepare(control.DisabledExpression);
            control.LabelStyleExpression = prepare(control.LabelStyleExpression);
            control.StyleExpression = prepare(control.StyleExpression);
            control.VisibleExpression = prepare(control.VisibleExpression);

            // The subtype checks form an else-if chain, so only the first type that matches is
            // handled; moving a check changes which expressions a control matching several types
            // gets.
            var labelControl = control as FormLabelControlMetaData;
            if(labelControl != null)
            {
                labelControl.LabelExpression = prepare(labelControl.LabelExpression);
            }
            else
            {
                var expressionControl = control as FormExpressionControlMetaData;
                if(expressionControl != null)
                {
                    expressionControl.ValueExpression = prepare(expressionControl.ValueExpression);
                }
                else
                {
                    var pictureControl = control as FormPictureControlMetaData;
                    if(pictureControl != null)
                    {
                        pictureControl.PictureExpression = prepare(pictureControl.PictureExpression);
                    }
                    else
                    {
                        // A package selector has two expressions, the owner and the package, and
                        // both are prepared.
                        var xPackageSelectorControl = control as SPackageSelectorControlMetaData;
                        if(xPackageSelectorControl != null)
                        {
                            xPackageSelectorControl.OwnerExpression = prepare(xPackageSelectorControl.OwnerExpression);
                            xPackageSelectorControl.PackageExpression = prepare(xPackageSelectorControl.PackageExpression);
                        }
                        else
                        {
                            // A URL button gets both its action URL and its picture expression
                            // prepared.
                            var urlButton = control as FormURLButtonControlMetaData;
                            if(urlButton != null)
                            {
                                urlButton.ActionURLExpression = prepare(urlButton.ActionURLExpression);
                                urlButton.PictureExpression = prepare(urlButton.PictureExpression);
                            }
                            else
                            {
                                var buttonControl = control as FormButtonControlMetaData;
                                if(buttonControl != null)
                                {
                                    buttonControl.PictureExpression = prepare(buttonControl.PictureExpression);
                                }
                                else
                                {
                                    // For link fields both the condition and the search condition
                                    // are prepared.
                                    var linkFieldControl = control as FormLinkFieldControlMetaData;
                                    if(linkFieldControl != null)
                                    {
                                        linkFieldControl.ConditionExpression = prepare(linkFieldControl.ConditionExpression);
                                        linkFieldControl.SearchCondition = prepare(linkFieldControl.SearchCondition);
                                    }
                                    else
                                    {
                                        var flexList = control as FormFlexListControlControlMetaData;
                                        if (flexList != null)
                                        {
                                            // A flex list with no settings or no template
                                            // configurations is left unchanged; the
                                            // null-conditional avoids a NullReferenceException on
                                            // missing settings.
                                            if (flexList.FlexListSettings?.TemplatesConfigurations != null)
                                            {
                                                // Only chat and mail message templates carry a
                                                // highlight expression; templates of any other type
                                                // are skipped.
                                                foreach (var template in flexList.FlexListSettings.TemplatesConfigurations.Values)
                                                {
                                                    FlexControlChatMessageTemplate chat = template as FlexControlChatMessageTemplate;
                                                    if (chat != null)
                                                    {
                                                        chat.highlightExpression = prepare(chat.highlightExpression);
                                                    }
                                                    else
                                                    {
                                                        FlexControlMailMessageTemplate mail = template as FlexControlMailMessageTemplate;
                                                        if (mail != null)
                                                        {
                                                            mail.highlightExpression = prepare(mail.highlightExpression);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return control;
        }

        /// <summary>
        /// Returns the same cell in every case; CellStyleExpression is replaced only when its text
        /// parses successfully.
        /// </summary>
        private static FormCellMetaData PrepareCellExpressions(FormCellMetaData cell, string tableRef, ISessionContext context, Func<IExpressionMetaData, ExpressionMetaData> prepare)
        {
            // A null cell or one with no style text needs no parsing and is returned as it is.
            if(cell == null || String.IsNullOrEmpty(cell.CellStyleExpression))
            {
                return cell;
            }

            // It's simple expression, so I'm to lazy to create custom XML deserializer (which would be hard). I know it's weird way of doing it.
            var parsedExpression = ParseExpression(cell.CellStyleExpression, tableRef, context);
            // Text that does not parse keeps its original value instead of being replaced by an
            // empty or null expression.
            if(parsedExpression == null)
            {
                return cell;
            }

            // Prepares the parsed expression and turns it back into text with the session context,
            // because the cell stores its style expression as a string.
            cell.CellStyleExpression = ExpressionPrinter.ExpressionToString(prepare(parsedExpression), context);

            return cell;
        }


        /// <summary>
        /// Parses expression text for the given table and returns null whenever the parse status is
        /// not Ok, which is how callers detect a failed parse.
        /// </summary>
        private static ExpressionMetaData ParseExpression(string expression, string tableRef, ISessionContext context)
        {
            var parseStatus = new ExpressionStatus.Status();
            // Parses with the client evaluation context and with detailed validation turned off,
            // so only errors the parser itself reports cause a null result.
            parseStatus.functionEvalContext = ExpressionFunction.EvalContext.Client;
            parseStatus.tableRef = tableRef;
            parseStatus.doDetailedValidation = false;
            parseStatus.context = context;

            var exp = ExpressionParser2.ParseExpression(expression, parseStatus);

            if(!parseStatus.Ok())
            {
                return null;
            }

            return exp;
        }
    }
}
