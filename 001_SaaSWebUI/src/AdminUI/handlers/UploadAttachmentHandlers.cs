/*
 * Two asynchronous upload handlers and the XML shapes used for workflow import.
 * UploadAttachmentHandler checks size and file type while its result object is constructed. It
 * then hands a cloned context to a thread pool worker, which re-encodes the image, optionally
 * deletes earlier or same-named attachments, optionally makes a thumbnail, and inserts the
 * attachment. WorkflowImportHandler reads the single uploaded XML file, imports it and writes a
 * JSON reply, all inside its result object's constructor. Both result types complete through an
 * Interlocked flag, so the callback runs at most once. Errors are written into the response body
 * rather than thrown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Web;
using System.Xml.Serialization;
using AppServer.Common;
using DataLayer;
using HEAT.Attachments.Controllers;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Context;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Handlers;

namespace SaaS.WebUI.AdminUI.handlers
{
	/// <summary>
	/// The handler itself keeps no state, so IsReusable is true. Each request gets its own
	/// UploadAttachmentDataResult.
	/// </summary>
	public class UploadAttachmentHandler : IHttpAsyncHandler
	{
		class UploadAttachmentDataResult : IAsyncResult
		{
			private object m_asyncState;
			/// <summary>
			/// Starts unsignaled and is set once in SetCompleted. It is exposed as AsyncWaitHandle
			/// and closed in EndProcessRequest.
			/// </summary>
			private AutoResetEvent m_completedEvent;
			private bool m_completedSynchronously;
			/// <summary>
			/// Holds 0 until the first SetCompleted swaps it to 1; that swap ensures the event and
			/// callback fire only once.
			/// </summary>
			private int m_completed;
			private AsyncCallback m_cb;

			private HttpResponse m_response;
			private HttpRequest m_request;

			object IAsyncResult.AsyncState
			{
				get { return m_asyncState; }
			}
			WaitHandle IAsyncResult.AsyncWaitHandle
			{
				get { return m_completedEvent; }
			}
			bool IAsyncResult.CompletedSynchronously
			{
				get { return m_completedSynchronously; }
			}
			bool IAsyncResult.IsCompleted
			{
				get { return CheckCompleted(); }
			}

			/// <summary>
			/// Validation runs on the request thread. On failure, the result is marked synchronous
			/// and the error response is written, which runs the callback before
			/// BeginProcessRequest returns. On success, DoRequest runs on a pool thread with a
			/// clone of the context.
			/// </summary>
			public UploadAttachmentDataResult(HttpContext httpContext, AsyncCallback cb, object asyncState)
			{
				m_asyncState = asyncState;
				m_completedEvent = new AutoResetEvent(false);
				m_completedSynchronously = false;
				m_cb = cb;

				m_response = httpContext.Response;
				m_request = httpContext.Request;				

				try
				{
					// Rejects the request from its declared length before any file content is
					// touched.
					if (httpContext.Request.ContentLength > Global.MaxAllowedContentLengthBytes)
						throw new Exception("Maximum request length exceeded.");

					string fileName = System.IO.Path.GetFileName(httpContext.Request.Files[0].FileName);

					ISessionContext sc = new SessionContext(ContextConverter.Convert(httpContext));
					// The restricted-extension check uses the name without its client path, so a
					// path with an allowed-looking folder cannot affect it.
					if (!AttachmentsController.ValidateAttachmentType(fileName, sc))
					{
						throw new Exception(fileName + " has a restricted file extension. Please contact your System Administrator for a list of allowed file extensions for upload.");
					}					

					// start processing file upload on a different thread

					ThreadPool.QueueUserWorkItem(new WaitCallback(DoRequest), HttpContextExtended.Clone(httpContext));
				}
				catch (Exception ex)
				{
					m_completedSynchronously = true;
					WriteErrorResponse(ex);
				}
			}

			/// <summary>
			/// Reports completion either through the synchronous flag or through the flag set by
			/// SetCompleted on the worker thread.
			/// </summary>
			private bool CheckCompleted()
			{
				return (m_completedSynchronously || Thread.VolatileRead(ref m_completed) != 0);
			}
			/// <summary>
			/// The first caller signals the event and runs ASP.NET's callback. Later callers, such
			/// as an error path after completion, return at once.
			/// </summary>
			private void SetCompleted()
			{
				if (Interlocked.Exchange(ref m_completed, 1) != 0)
				{
					return;
				}
				m_completedEvent.Set();
				m_cb(this);
			}

			/// <summary>
			/// Runs on a pool thread. Every path ends in SetCompleted, either directly or through
			/// WriteErrorResponse.
			/// </summary>
			private void DoRequest(object x)
			{				
				try
				{
					var httpContextExtended = (HttpContextExtended)x;
					var request = httpContextExtended.Request;
					string objectId = request["objectId"];
					string prevAttachmentId = request["prevAttachmentId"];
					bool isSystem;
					// TryParse leaves the flag false when the parameter is missing or is not
					// "true" or "false".
					bool.TryParse(request["isSystem"], out isSystem);
					bool overwriteSameNameFile;
					bool.TryParse(request["overwriteFile"], out overwriteSameNameFile);
					
					if (httpContextExtended.Request.Files.Count == 0)
					{
						throw new Exception(S._S("There were no files uploaded in http request."));
					}

					if (httpContextExtended.Request.Files.Count > 1)
					{
						throw new Exception(S._S("Can not handle more than one uploaded file in one request."));
					}

					HttpPostedFile file = httpContextExtended.Request.Files[0];
					// An empty name means the form's file input was left blank. The request
					// completes with an empty body.
					if (file.FileName.Length == 0) 
					{
						SetCompleted();
						return; // when file empty there is no need to nothing.
					}

					if (file.ContentLength == 0)
					{
						throw new Exception(S._S("Uploaded File has no Content!"));
					}

					// The upload is decoded as an image and re-encoded. The "image/png" type is
					// mapped to "image/x-png" before re-encoding.
					Image image = AttachsController.StreamToImage(file.InputStream);
					string mimeType = file.ContentType;
					if (mimeType == "image/png")
					{
						mimeType = "image/x-png";
					}

					// The decoded image is disposed even if re-encoding throws.
					Stream imageToUpload;
					try
					{
						imageToUpload = AttachsController.ImageToStream(image, mimeType);
					}
					finally
					{
						image.Dispose();
					}

					AttachmentsConfiguration attachmentsConfiguration = httpContextExtended.SessionContext.ApplicationID().GetDLAttachmentsConfiguration();
					// A previous attachment id makes this upload a replacement, so the old
					// attachment is deleted before anything is inserted.
					if (!string.IsNullOrEmpty(prevAttachmentId))
					{
						AttachmentsController.DeleteAttachment(httpContextExtended.SessionContext, attachmentsConfiguration, new AttachmentEntity() { ID = prevAttachmentId, SessionContext = httpContextExtended.SessionContext });
					}
					// Overwrite deletes every attachment on this parent with the same bare file
					// name. Without overwrite, an existing same-named attachment fails the upload.
					if (overwriteSameNameFile)
					{
						using (var connection = new Connection(httpContextExtended.SessionContext))
						{
							string sameName = Path.GetFileName(file.FileName);
							AttachmentsController.DeleteAttachments(connection, attachmentsConfiguration, AttachmentsController.GetAttachments(connection, r => r.tf["ParentLink_RecID"] == objectId && r.tf["ATTACHNAME"] == sameName));
						}
					}
					if (!overwriteSameNameFile && AttachsController.FileWithSameNameExists(file.FileName, objectId, httpContextExtended.SessionContext))
					{
						throw new Exception(S._S("Image with the same name already attached to this object. Please change the name."));
					}

					int imageWidth;
					int imageHeight;
					// A thumbnail is made only when the type contains "image" and both dimensions
					// parse as integers. The size limit is 10240 kB, which is 10 MB.
					if (file.ContentType.Contains("image") && int.TryParse(httpContextExtended.Request.Params["imageWidth"], out imageWidth) && int.TryParse(httpContextExtended.Request.Params["imageHeight"], out imageHeight))
					{
						const uint imageSizeLimitKilobytes = 10240;

						if (AttachsController.IsImageHasValidSize(imageSizeLimitKilobytes, file.InputStream))
						{
							using (Image thumbnail = AttachsController.GetThumbnail(imageWidth, imageHeight, file.InputStream))
							{
								imageToUpload = AttachsController.ImageToStream(thumbnail, mimeType);
							}
						}
						else
						{
							throw new Exception(S._S("Image size has exceeded upload limits: {0} kB.", imageSizeLimitKilobytes));
						} 
					}
					
					// isSystem forces database storage; otherwise SaveType is an empty string.
					AttachmentInsert attachInsert = new AttachmentInsert(imageToUpload, file.FileName, objectId, string.Empty, httpContextExtended.SessionContext) { SaveType = isSystem ? AttachmentsSaveType.Database : string.Empty };
					attachInsert.Execute();		
					// The reply is an object literal with unquoted keys, holding the new
					// attachment id.
					httpContextExtended.Response.Write("{attachments:['" + attachInsert.ID + "'],success:true}");
					SetCompleted();
				}
				catch (Exception ex)
				{
					WriteErrorResponse(ex);
				}
			}

			/// <summary>
			/// Joins the messages down the inner exception chain, one per line. For example, outer
			/// "A" with inner "B" gives "A\nB\n".
			/// </summary>
			public void WriteErrorResponse(Exception e)
			{
				string errorText;
				try
				{
					errorText = "";

					while (e != null)
					{
						errorText += e.Message + "\n";
						e = e.InnerException;
					}
					WriteErrorResponse(errorText);
				}
				catch (Exception)
				{
					
					WriteErrorResponse(S._S("Unknown error - can't get error message from an exception."));
				}
			}
			/// <summary>
			/// Clears anything already buffered, writes the HTML-encoded text, and always completes
			/// the request, even if writing fails.
			/// </summary>
			public void WriteErrorResponse(string message)
			{
				try
				{					
					if (m_response != null)
					{
						m_response.Clear();
						m_response.Write(HttpUtility.HtmlEncode(message));
					}
				}
				finally
				{
					SetCompleted();
				}
			}
		}
		#region IHttpAsyncHandler Members

		/// <summary>
		/// The content type is set here. The result object's constructor then does the validation
		/// and starts the work.
		/// </summary>
		public IAsyncResult BeginProcessRequest(HttpContext httpContext, AsyncCallback cb, object asyncState)
		{
			httpContext.Response.ContentType = "text/html";
			return new UploadAttachmentDataResult(httpContext, cb, asyncState);
		}

		/// <summary>
		/// Closes the completion event; nothing may wait on this result afterwards.
		/// </summary>
		public void EndProcessRequest(IAsyncResult asyncResult)
		{
			asyncResult.AsyncWaitHandle.Close();
		}

		#endregion

		#region IHttpHandler Members

		/// <summary>
		/// Only the asynchronous path is supported, so a synchronous call always throws.
		/// </summary>
		public void ProcessRequest(HttpContext context)
		{
			throw new InvalidOperationException();
		}

		public bool IsReusable
		{
			get { return true; }
		}

		#endregion
	}

	#region WorkflowImportHandler

	/// <summary>
	/// XmlSerializer shape of an imported workflow version: definition, type and quick actions,
	/// each as a child element.
	/// </summary>
	public class WorkflowVersionInformation
	{
		[XmlElement]
		public XMLWorkflowDefinition WorkflowDefinition;

		[XmlElement]
		public XMLWorkflowType WorkflowType;

		[XmlElement]
		public XMLQuickActions QuickActions;
	}

	public class XMLWorkflowDefinition
	{
		[XmlElement]
		public string Name;

		[XmlElement]
		public string Details;

		[XmlElement]
		public string TriggerDetails;

		[XmlElement]
		public string ExceptionHandling;

	}

	public class XMLWorkflowType
	{
		[XmlElement]
		public string Name;

		[XmlElement]
		public string DisplayName;

		[XmlElement]
		public string Description;

		[XmlElement]
		public string ObjectType;
	}

	public class XMLQuickActions
	{
		/// <summary>
		/// XmlElement on an array makes each item a repeated QuickAction element with no wrapping
		/// element.
		/// </summary>
		[XmlElement]
		public XMLQuickAction[] QuickAction;
	}

	public class XMLQuickAction
	{
		[XmlElement]
		public string Id;

		[XmlElement]
		public string ObjectId;

		[XmlElement]
		public string Name;

		[XmlElement]
		public string Definition;

		[XmlElement]
		public string ActionType;

		[XmlElement]
		public string GroupName;
	}

	/// <summary>
	/// Needs session state, because the import builds its SessionContext from the request. It is
	/// not reusable across requests.
	/// </summary>
	public class WorkflowImportHandler : IHttpAsyncHandler, System.Web.SessionState.IRequiresSessionState
	{
		
		public class WorkflowImportHandlerResult : IAsyncResult
		{
			private object m_asyncState;
			private AutoResetEvent m_completedEvent;
			private bool m_completedSynchronously;
			private int m_completed;
			private AsyncCallback m_cb;

			private HttpResponse m_response;

			object IAsyncResult.AsyncState
			{
				get { return m_asyncState; }
			}
			WaitHandle IAsyncResult.AsyncWaitHandle
			{
				get { return m_completedEvent; }
			}
			bool IAsyncResult.CompletedSynchronously
			{
				get { return m_completedSynchronously; }
			}
			bool IAsyncResult.IsCompleted
			{
				get { return CheckCompleted(); }
			}

			/// <summary>
			/// All work happens in this constructor on the request thread. The outcome is a success
			/// or error JSON reply, and either one completes the result.
			/// </summary>
			public WorkflowImportHandlerResult(HttpContext httpContext, AsyncCallback cb, object asyncState)
			{
				m_asyncState = asyncState;
				m_completedEvent = new AutoResetEvent(false);
				m_completedSynchronously = false;
				m_cb = cb;

				m_response = httpContext.Response;
							
				try
				{
					string wfTypeRecId = httpContext.Request["wfTypeRecId"];

					if (httpContext.Request.Files.Count == 0)
					{
						throw new Exception(S._S("There were no files uploaded in http request."));
					}

					if (httpContext.Request.Files.Count > 1)
					{
						throw new Exception(S._S("Can not handle more than one uploaded file in one request."));
					}

					HttpPostedFile file = httpContext.Request.Files[0];
					// An empty file name means no file was chosen. The request completes at once
					// with nothing written.
					if (file.FileName.Length == 0)
					{
						m_completedSynchronously = true;
						SetCompleted();
						return; // when file empty there is no need to nothing.
					}

					if (file.ContentLength == 0)
					{
						throw new Exception(S._S("Uploaded File has no Content!"));
					}

					//use this stream to create XML information and store it to the database
					parseXMLStream(file.InputStream, httpContext, wfTypeRecId);

					//write successful response back to the client.
					writeSuccessResponse();
				}
				catch (Exception ex)
				{
					m_completedSynchronously = true;
					WriteErrorResponse(ex);
				}
			}

			/// <summary>
			/// Writes an object whose metaData has root "rows", an empty fields array and the text
			/// "Upload Successful", followed by an empty rows array. SetCompleted runs even if
			/// writing fails.
			/// </summary>
			public void writeSuccessResponse()
			{
				try
				{
					m_response.Clear();
					var jsonSink = new JsonReadWrite.TextWriterJsonSink { Writer = m_response.Output };
					jsonSink.StartJson();
					jsonSink.StartAttribute("metaData");
					jsonSink.StartObject();
					jsonSink.StartAttribute("root");
					jsonSink.PutValue("rows");
					jsonSink.StartAttribute("fields");
					jsonSink.StartArray();
					jsonSink.EndArray();
					jsonSink.StartAttribute("text");
					jsonSink.PutValue("Upload Successful");
					jsonSink.EndObject();
					jsonSink.StartAttribute("rows");
					jsonSink.StartArray();
					jsonSink.EndArray();
					// end of result, just return any results required.
					jsonSink.EndJson();
				}
				finally
				{
					SetCompleted();
				}
			}

			public void WriteErrorResponse(Exception e)
			{
				string errorText;
				try
				{
					errorText = "";

					while (e != null)
					{
						errorText += e.Message + "\n";
						e = e.InnerException;
					}
					WriteErrorResponse(errorText);
				}
				catch (Exception)
				{
					WriteErrorResponse(S._S("unknown error - can't get error message from an exception"));
				}
			}
			/// <summary>
			/// Same shape as the success reply, but with an "exception" attribute in place of
			/// "text", holding the joined message.
			/// </summary>
			public void WriteErrorResponse(string message)
			{
				try
				{
					m_response.Clear();
					var jsonSink = new JsonReadWrite.TextWriterJsonSink { Writer = m_response.Output };
					jsonSink.StartJson();
					jsonSink.StartAttribute("metaData");
					jsonSink.StartObject();
					jsonSink.StartAttribute("root");
					jsonSink.PutValue("rows");
					jsonSink.StartAttribute("fields");
					jsonSink.StartArray();
					jsonSink.EndArray();
					jsonSink.StartAttribute("exception");
					jsonSink.PutValue(message);
					jsonSink.EndObject();
					jsonSink.StartAttribute("rows");
					jsonSink.StartArray();
					jsonSink.EndArray();
					// end of result, just return any results required.
					jsonSink.EndJson();
				}
				finally
				{
					SetCompleted();
				}
			}
			
			/// <summary>
			/// Reads the whole upload as text. Before the import, it applies the current metadata
			/// project and sets a transaction id in the session context.
			/// </summary>
			private void parseXMLStream(Stream fileStream, HttpContext httpContext, string wfTypeRecId)
			{
				var fileStreamReader = new StreamReader(fileStream);
				String xmlContent = fileStreamReader.ReadToEnd();

				var sessionContext = new SessionContext(ContextConverter.Convert(httpContext));
				MetadataProjectController.ApplyCurrentMetadataProject(ContextConverter.Convert(httpContext), sessionContext);
				ChangeLogger.SetTxIdInSessionContext(sessionContext);
				Services.WorkflowController.importWorkflowXML(xmlContent, wfTypeRecId, sessionContext);
			}

			private bool CheckCompleted()
			{
				return (m_completedSynchronously || Thread.VolatileRead(ref m_completed) != 0);
			}
			private void SetCompleted()
			{
				if (Interlocked.Exchange(ref m_completed, 1) != 0)
				{
					return;
				}
				m_completedEvent.Set();
				m_cb(this);
			}
			
			private void DoRequest(object x)
			{
				try
				{
					SetCompleted();
				}
				catch (Exception ex)
				{
					WriteErrorResponse(ex);
				}
			}
		}
		

		#region IHttpAsyncHandler Members

		/// <summary>
		/// The content type is text/plain even though the body written is JSON.
		/// </summary>
		public IAsyncResult BeginProcessRequest(HttpContext httpContext, AsyncCallback cb, object asyncState)
		{
			httpContext.Response.ContentType = "text/plain";
			return new WorkflowImportHandlerResult(httpContext, cb, asyncState);
		}

		public void EndProcessRequest(IAsyncResult asyncResult)
		{
			asyncResult.AsyncWaitHandle.Close();
		}

		#endregion

		#region IHttpHandler Members

		public void ProcessRequest(HttpContext context)
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Returns false, so ASP.NET creates a new handler for each request.
		/// </summary>
		public bool IsReusable
		{
			get { return false; }
		}

		#endregion
	}

	#endregion
}
