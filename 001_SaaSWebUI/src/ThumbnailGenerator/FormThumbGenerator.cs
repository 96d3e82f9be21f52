/*
 * Form thumbnail strategy that points the renderer at FormRenderer.aspx with the table and form
 * names. It loads form metadata and default data for that form, and flags empty or unreadable form
 * metadata.
 */
using System;
using System.Web;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer;

namespace SaaS.WebUI.ThumbnailGenerator
{
	public partial class FormThumbGenerator : ThumbStrategy
		{
		string _revision;

		public FormThumbGenerator(ThumbGeneratorRequest thumbRequest)
			{
			// The request must be set before Initialize, because Initialize builds the URL from
			// it.
			this.thumbRequest = thumbRequest;
			Initialize();
            }
		public FormThumbGenerator(String TableRef, String FormName)
			{
			thumbRequest = new ThumbGeneratorRequest();
			thumbRequest.TableRef = TableRef;
			thumbRequest.FormName = FormName;
			thumbRequest.type = ThumbGeneratorRequestType.Form;
			Initialize();
            }
		
        /// <summary>
        /// Формирует деталь аггрегата ревизии в первом приближении:
        /// Form:{имя таблицы}:{имя формы}
        /// </summary>
		public override string GetRequestInfo()
			{
			// For example, TableRef "Orders" and FormName "Edit" yield "Form:Orders:Edit".
			return String.Format("Form:{0}:{1}", thumbRequest.TableRef, thumbRequest.FormName);
			}

		public override string PrepareThumbGeneratorUrl()
			{
            // The scheme is always http, the host comes from HTTP_HOST, and an application path of
            // "/" is dropped so the URL has no double slash.
            return String.Format("{0}://{1}{2}/{3}?TableRef={4}&FormName={5}&WType=Form", "http", HttpContext.Current.Request.ServerVariables["HTTP_HOST"], HttpContext.Current.Request.ApplicationPath.Equals("/") ? String.Empty : HttpContext.Current.Request.ApplicationPath, "ThumbnailGenerator/FormRenderer.aspx", HttpUtility.UrlEncode(this.thumbRequest.TableRef), HttpUtility.UrlEncode(thumbRequest.FormName));
			}
		public DataLayer.FormDef GetFormDefinition( ISessionContext ctx )
			{
			IFormMetaData fmd = Meta.Readonly.Get<IFormMetaData>(thumbRequest.FormName, ctx);
            return new DataLayer.FormDef(ctx, thumbRequest.FormName, fmd, null);
			}
		public DataLayer.DataModel GetFormDefaultData( ISessionContext ctx )
			{
			try
				{
				// Any failure while loading defaults returns an empty DataModel.
				return DataLayer.FormData.GetFormDefaultData(thumbRequest.FormName, thumbRequest.TableRef, "(newcli1)", null, null, null, null, null, ctx).Data;
				}
			catch
				{
				return new DataModel();
				}
			}
		/// <summary>
		/// Returns an empty string when the form is usable, "Form is empty" when it has fewer than
		/// two cells and no controls, and "Metadata is broken" when loading throws.
		/// </summary>
		public override string CheckMetaData(ISessionContext ctx)
			{
			try
				{
				FormDef formDef = GetFormDefinition( ctx );
                if (formDef.FormMeta.Cells.Count < 2 && formDef.FormMeta.Controls.Count == 0)
                    return "Form is empty";
				}
			catch
				{
				return "Metadata is broken";
				}
			return String.Empty;
			}

		} // FormThumbGenerator class
}
