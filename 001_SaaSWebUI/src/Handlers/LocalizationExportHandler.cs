/*
 * Handles localization import and export for the session, chosen by the query value "ac". Action e
 * exports selected rows, ed and ea export all strings (delta or full), es exports translation
 * strings filtered by user, login and dates, and i and ia import uploaded Excel files. Exports
 * collect rows through LocalizationController or StringCollector, may append pick-list strings,
 * and stream an Excel 97-2003 workbook as a .xls download. Imports answer with the result as JSON
 * inside a small HTML page. Request values live in instance fields filled by
 * ProcessExportParameters, which each export calls before reading them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using ServiceManager.Logging;
using SaaS.WebUI.Services;
using SaaS.WebUI.Context;
using SaaS.WebUI.Handlers;
using System.IO;
using System.Web.Security;
using System.Text;
using System.Data;
using SpreadsheetGear;

namespace SaaS.WebUI.handlers
{
    /// <summary>
    /// Keeps per-request state in fields, so an instance must serve one request only; IsReusable
    /// returns false.
    /// </summary>
    public class LocalizationExportHandler : SaaSWebHandler, IHttpHandler
    {
        // req parameters
        private string targetType;
        /// <summary>
        /// Each of these stays null unless its query key is present and non-empty, and is then
        /// passed on as is.
        /// </summary>
        private string targetName;
        private string objectType;
        private string area;
        private string areaType;
        private string toLanguage;
        private string fileName;
        private String selectedRanges;
        private string toLangDisplay;
        private string fromLangDisplay;
        private string fromLanguage;
        /// <summary>
        /// Row positions chosen by SelectIndexes, in request order and with duplicates kept.
        /// </summary>
        private List<Int32> selectedIndexes = new List<int>();
        /// <summary>
        /// Filter values read from usr, lgn, dt, fdt and tdt; only ExportTranslationStrings uses
        /// them.
        /// </summary>
        string user;
        string loginID;
        string datetype;
        string fdate;
        string tdate;


        /// <summary>
        /// SessionAssert runs first, so no action runs before the session check. Any exception from
        /// it or from an action is written back as HTML below. An unknown or missing ac leaves an
        /// empty, cleared response.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            try
            {
                SessionAssert();
                HttpRequest request = context.Request;
                HttpResponse response = context.Response;
                // Buffering lets the export methods still clear the output and set headers before
                // anything is sent.
                response.BufferOutput = true;
                response.Clear();
                response.ClearHeaders();
                string pAction = request.QueryString["ac"] ?? "";

                switch (pAction)
                {
                    case "e":
                        {
                            Export(response, context);
                            break;
                        }
                    case "i":
                        {
                            Import(response, request, context);
                            break;
                        }
                    case "ed":
                        {
                            ExportAll(response, context, true);
                            break;
                        }
                    case "ea":
                        {
                            ExportAll(response, context, false);
                            break;
                        }
                    case "ia":
                        {
                            ImportAll(response, request, context);
                            break;
                        }
                    case "es":
                        {
                            ExportTranslationStrings(response, context);
                            break;
                        }
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // The error goes back as HTML holding a JSON object with metaData.exception, the
                // same page shape the imports use.
                context.Response.Write("<html><body>" + new JSObject { { "metaData", new JSObject { { "exception", ex.Message } } } } + "<body></html>");
            }
        }

        /// <summary>
        /// Imports each uploaded file in turn and writes one HTML result page per file. A file with
        /// an empty name ends the method at once and skips later files; an empty file throws.
        /// </summary>
        private void Import(HttpResponse Response, HttpRequest Request, HttpContext httpContext ){
            Microsoft.AspNetCore.Http.HttpContext httpCtx = ContextConverter.Convert(httpContext);

            for (int i = 0; i < Request.Files.Count; i++)
            {
                var file = Request.Files[i];
                if (file.FileName.Length == 0) return;

                if (file.ContentLength == 0)
                    throw new Exception(S._S("Uploaded File has no Content!"));

                var res = LocalizationController.ImportFromExcel(file.InputStream, new SessionContext(httpCtx));

                Response.ContentType = "text/html";
                Response.Write("<html><body>" + new JSObject { { "imported", res } } + "<body></html>");
            }
        }

        /// <summary>
        /// Collects translation strings for toLanguage, filtered by user, login, date type and date
        /// range. It adds pick-list strings when the feature flag allows, then streams all rows
        /// through ExportAllToExcel.
        /// </summary>
        private void ExportTranslationStrings(HttpResponse Response, HttpContext httpContext)
        {
            Microsoft.AspNetCore.Http.HttpContext httpCtx = ContextConverter.Convert(httpContext);

            ProcessExportParameters(httpContext);

            var context = new SessionContext(httpCtx);
            List<StringsGridRow> data = StringCollector.GetTranslationStringsGridData(toLanguage, user, loginID, datetype, fdate, tdate, context, true);

            // Pick lists are added only when the PickListExportImport flag exists and its state is
            // not Disabled; a missing flag skips them.
            if (DataLayer.Features.FeatureFactory.Instance.NewService(context).AllFeatures().
                 Where(flag => flag.Key == "PickListExportImport").Any())
            {
                var keyFlag = DataLayer.Features.FeatureFactory.Instance.NewService(context).AllFeatures().
                    Where(flag => flag.Key == "PickListExportImport").Select(m => m.State).FirstOrDefault();
                if (keyFlag != DataLayer.Features.FeatureState.Disabled)
                {
                    var expSinceMidle = new ExportSinceModel { user = user, loginID = loginID, datetype = datetype, fdate = fdate, tdate = tdate };
                    List<StringsGridRow> pickListdata = LocalizationController.GetAllPickListLocalizedStrings(toLanguage, context, true, expSinceMidle, true);
                    data.AddRange(pickListdata);
                }
            }

            // When fd was absent the field is null, and the result is just the suffix, since
            // concatenating null adds nothing.
            fromLangDisplay+=S._S(" (read only)");
            IWorkbook book = LocalizationController.ExportAllToExcel(data, toLanguage, toLangDisplay, fromLangDisplay, area, context);
            Response.Clear();
            // The file name is not quoted here, unlike in ExportAll; if n was absent it is null
            // and the name becomes ".xls".
            Response.AddHeader("Content-Disposition", String.Format("attachment; filename={0}.xls", fileName));
            Response.ContentType = "application/vnd.ms-excel";
            // FileFormat.Excel8 writes the Excel 97-2003 binary format that matches the .xls name
            // and MIME type.
            book.SaveToStream(Response.OutputStream, FileFormat.Excel8);
            Response.Flush();
            // Flush sends the workbook; End stops any further output for this request.
            Response.End();
        }

        /// <summary>
        /// Exports only the rows picked by the r ranges from the grid data for the target, object
        /// and area. With no r, no index is selected and the workbook gets no rows.
        /// </summary>
        private void Export(HttpResponse Response, HttpContext httpContext)
        {
            Microsoft.AspNetCore.Http.HttpContext httpCtx = ContextConverter.Convert(httpContext);

            ProcessExportParameters(httpContext);

            var context = new SessionContext(httpCtx);
            List<StringsGridRow> sourceData = LocalizationController.GetStringsGridData(targetType, targetName, objectType, area, areaType, fromLanguage, toLanguage, false, context);
            // Must follow ProcessExportParameters, which sets selectedRanges; passing the row
            // count keeps every picked index in range.
            SelectIndexes(sourceData.Count);
            List<StringsGridRow> data = new List<StringsGridRow>();
            foreach (var index in selectedIndexes)
            {
                data.Add(sourceData[index]);
            }

            fromLangDisplay += S._S(" (read only)");
            IWorkbook book = LocalizationController.ExportToExcel(data, toLanguage, toLangDisplay, fromLangDisplay, area, context);
            Response.Clear();
            Response.AddHeader("Content-Disposition", String.Format("attachment; filename={0}.xls", fileName));
            Response.ContentType = "application/vnd.ms-excel";
            book.SaveToStream(Response.OutputStream, FileFormat.Excel8);
            Response.Flush();
            Response.End();
        }

        /// <summary>
        /// Same loop as Import but calls ImportAllFromExcel, with the session built from
        /// HttpContext.Current rather than the httpContext argument.
        /// </summary>
        private void ImportAll(HttpResponse Response, HttpRequest Request, HttpContext httpContext)
        {
            Microsoft.AspNetCore.Http.HttpContext httpCtx = ContextConverter.Convert(System.Web.HttpContext.Current);

            for (int i = 0; i < Request.Files.Count; i++)
            {
                var file = Request.Files[i];
                if (file.FileName.Length == 0) return;

                if (file.ContentLength == 0)
                    throw new Exception(S._S("Uploaded File has no Content!"));

                var res = LocalizationController.ImportAllFromExcel(file.InputStream, new SessionContext(httpCtx));

                Response.ContentType = "text/html";
                Response.Write("<html><body>" + new JSObject { { "imported", res } } + "<body></html>");
            }
        }

        /// <summary>
        /// delta is true for ed and false for ea. It goes to both the string query and the
        /// pick-list query; the pick-list query gets no user or date filter.
        /// </summary>
        private void ExportAll(HttpResponse Response, HttpContext httpContext, bool delta)
        {
            Microsoft.AspNetCore.Http.HttpContext httpCtx = ContextConverter.Convert(httpContext);

            ProcessExportParameters(httpContext);

            var context = new SessionContext(httpCtx);
            List<StringsGridRow> data = StringCollector.GetAllStringsGridData(toLanguage, context, delta);
            
            if (DataLayer.Features.FeatureFactory.Instance.NewService(context).AllFeatures().
                 Where(flag => flag.Key == "PickListExportImport").Any())
            {
                var keyFlag = DataLayer.Features.FeatureFactory.Instance.NewService(context).AllFeatures().
                    Where(flag => flag.Key == "PickListExportImport").Select(m => m.State).FirstOrDefault();
                if (keyFlag != DataLayer.Features.FeatureState.Disabled)
                {
                    List<StringsGridRow> pickListdata = LocalizationController.GetAllPickListLocalizedStrings(toLanguage, context, delta, null, false);
                    data.AddRange(pickListdata);
                }
            }

            fromLangDisplay += S._S(" (read only)");
            IWorkbook book = LocalizationController.ExportAllToExcel(data, toLanguage, toLangDisplay, fromLangDisplay, area, context);
            Response.Clear();
            // Here the file name is quoted, so spaces in it survive.
            Response.AddHeader("Content-Disposition", String.Format("attachment; filename=\"{0}.xls\"", fileName));
            Response.ContentType = "application/vnd.ms-excel";
            book.SaveToStream(Response.OutputStream, FileFormat.Excel8);
            Response.Flush();
            Response.End();
        }

        /// <summary>
        /// Copies each present, non-empty query value into its field after URL-decoding it again.
        /// Because QueryString is already decoded, "%2541" in the URL becomes "%41" and then "A".
        /// Absent keys leave the field as it was.
        /// </summary>
        private void ProcessExportParameters(HttpContext httpContext)
        {
            NameValueCollection par = httpContext.Request.QueryString;
            if (!String.IsNullOrEmpty(par["tt"]))
            {
                targetType = httpContext.Server.UrlDecode(par["tt"]);
            }
            if (!String.IsNullOrEmpty(par["tn"]))
            {
                targetName = httpContext.Server.UrlDecode(par["tn"]);
            }
            if (!String.IsNullOrEmpty(par["ot"]))
            {
                objectType = httpContext.Server.UrlDecode(par["ot"]);
            }
            if (!String.IsNullOrEmpty(par["a"]))
            {
                area = httpContext.Server.UrlDecode(par["a"]);
            }
            if (!String.IsNullOrEmpty(par["at"]))
            {
                areaType = httpContext.Server.UrlDecode(par["at"]);
            }
            if (!String.IsNullOrEmpty(par["l"]))
            {
                toLanguage = httpContext.Server.UrlDecode(par["l"]);
            }
            if (!String.IsNullOrEmpty(par["ld"]))
            {
                toLangDisplay = httpContext.Server.UrlDecode(par["ld"]);
            }
            if (!String.IsNullOrEmpty(par["fl"]))
            {
                fromLanguage = httpContext.Server.UrlDecode(par["fl"]);
            }
            if (!String.IsNullOrEmpty(par["fd"]))
            {
                fromLangDisplay = httpContext.Server.UrlDecode(par["fd"]);
            }
            if (!String.IsNullOrEmpty(par["n"]))
            {
                fileName = httpContext.Server.UrlDecode(par["n"]);
            }
            if (!String.IsNullOrEmpty(par["r"]))
            {
                selectedRanges = httpContext.Server.UrlDecode(par["r"]);
            }

            if (!String.IsNullOrEmpty(par["usr"]))
            {
                user = httpContext.Server.UrlDecode(par["usr"]);
            }
            if (!String.IsNullOrEmpty(par["lgn"]))
            {
                loginID = httpContext.Server.UrlDecode(par["lgn"]);
            }
            if (!String.IsNullOrEmpty(par["dt"]))
            {
                datetype = httpContext.Server.UrlDecode(par["dt"]);
            }
            if (!String.IsNullOrEmpty(par["fdt"]))
            {
                fdate = httpContext.Server.UrlDecode(par["fdt"]);
            }
            if (!String.IsNullOrEmpty(par["tdt"]))
            {
                tdate = httpContext.Server.UrlDecode(par["tdt"]);
            }
        }

        /// <summary>
        /// Turns selectedRanges into indexes: "0-2,5,9" with count 8 gives 0, 1, 2 and 5, and 9 is
        /// dropped as out of range. Range ends are clamped to 0..count-1, and a range with start
        /// above end adds nothing. Unparsable parts such as "3-" or "-1-3" are skipped, and
        /// overlaps add the same index twice.
        /// </summary>
        private void SelectIndexes(int count)
        {
            if (String.IsNullOrEmpty(selectedRanges))
            {
                return;
            }
            string[] indexes = selectedRanges.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            Int32 endPos = -1;
            for (int i = 0; i < indexes.Length; i++)
            {
                string s = indexes[i];
                if (s.Contains("-"))
                {
                    // Only the first two parts are read, so "1-2-7" means 1 through 2.
                    string[] range = s.Split('-');
                    int start = -1;
                    int end = -1;
                    if (Int32.TryParse(range[0], out start) && Int32.TryParse(range[1], out end))
                    {
                        start = Math.Max(start, 0);
                        end = Math.Min(end, count - 1);
                        for (int j = start; j <= end; j++)
                        {
                            selectedIndexes.Add(j);
                        }
                    }
                }
                else
                {
                    if (Int32.TryParse(s, out endPos) && endPos >= 0 && endPos < count)
                    {
                        selectedIndexes.Add(endPos);
                    }
                }
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
