/*
 * Asynchronous ASP.NET handler that accepts one uploaded file, stores it through CachedAttachment
 * on a thread-pool thread, and answers with JSON. BeginProcessRequest builds a
 * CachedUploadHandlerResult, whose constructor checks the request size and file extension and then
 * queues DoRequest. If anything fails there, an error response is written at once and the result
 * is marked as completed synchronously. Every response path ends in SetCompleted, which signals
 * the wait handle and invokes the ASP.NET callback so that EndProcessRequest runs.
 */
using System;
using System.Threading;
using System.Web;
using System.Web.SessionState;

using DataLayer;

namespace SaaS.WebUI.Handlers
{
	public class CachedUploadHandler : IHttpAsyncHandler, IRequiresSessionState
	{
		public IAsyncResult BeginProcessRequest(HttpContext httpContext, AsyncCallback cb, object asyncState)
		{
			httpContext.Response.ContentType = "text/plain";

			return new CachedUploadHandlerResult(httpContext,
				cb,
				asyncState);
		}

		/// <summary>
		/// Runs after SetCompleted has invoked the callback, and releases the result's
		/// AutoResetEvent.
		/// </summary>
		public void EndProcessRequest(IAsyncResult asyncResult)
		{
			asyncResult.AsyncWaitHandle.Close();
		}

		/// <summary>
		/// Only the Begin/End pair is used for this asynchronous handler, so a synchronous call is
		/// rejected.
		/// </summary>
		public void ProcessRequest(HttpContext context)
		{
			throw new InvalidOperationException();
		}

		public bool IsReusable
		{
			get
			{
				return true;
			}
		}

		private class CachedUploadHandlerResult : IAsyncResult
		{
			object m_asyncState = null;
			AutoResetEvent m_completedEvent = null;
			bool m_completedSynchronously = false;
			int m_completed = 0;
			AsyncCallback m_cb = null;
			HttpResponse m_response = null;

			object IAsyncResult.AsyncState
			{
				get
				{
					return m_asyncState;
				}
			}

			WaitHandle IAsyncResult.AsyncWaitHandle
			{
				get
				{
					return m_completedEvent;
				}
			}

			bool IAsyncResult.CompletedSynchronously
			{
				get
				{
					return m_completedSynchronously;
				}
			}

			bool IAsyncResult.IsCompleted
			{
				get
				{
					return CheckCompleted();
				}
			}

			public CachedUploadHandlerResult(HttpContext httpContext, AsyncCallback cb, object asyncState)
			{
				m_asyncState = asyncState;
				m_completedEvent = new AutoResetEvent(false);
				m_completedSynchronously = false;
				m_cb = cb;
				m_response = httpContext.Response;

				try
				{
					// Oversized requests are rejected by their declared ContentLength before any
					// file data is read.
					if (httpContext.Request.ContentLength > Global.MaxAllowedContentLengthBytes)
						throw new AttachmentUserException(S._E("Maximum request length exceeded."));

					var serverContext = Context.ContextConverter.Convert(httpContext);
					string attachmentId = httpContext.Request["attachmentId"];
					SessionContext session = new SessionContext(serverContext);

					CachedAttachment attachment = new CachedAttachment(httpContext, attachmentId, session);

					//validate attachment before starting cache
					if (!DataLayer.AttachmentsController.ValidateAttachmentType(attachment.FileName, session))
							throw new AttachmentUserException(S._E("Attachment has a restricted file extension. Please contact your System Administrator for a list of allowed file extensions for upload."));

					// The database write runs on a pool thread, so the constructor returns at once
					// and completion is signalled later by SetCompleted.
					ThreadPool.QueueUserWorkItem(DoRequest, attachment);
				}
				catch (Exception e)
				{
					// WriteErrorResponse then calls SetCompleted, so the callback fires before
					// BeginProcessRequest has returned.
					m_completedSynchronously = true;
					WriteErrorResponse(e);
				}
			}

			private bool CheckCompleted()
			{
				return m_completedSynchronously || Thread.VolatileRead(ref m_completed) != 0;
			}

			private void SetCompleted()
			{
				// Interlocked.Exchange lets only the first caller signal and invoke the callback;
				// any later call returns, so the callback runs once.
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
					CachedAttachment attachment = (CachedAttachment)x;
					attachment.Write();
					WriteSuccessResponse(attachment);
				}
				catch (Exception ex)
				{
					WriteErrorResponse(ex);
				}
			}

			/// <summary>
			/// Joins the messages of the whole InnerException chain, each followed by a newline.
			/// For example, outer "A" with inner "B" gives "A\nB\n".
			/// </summary>
			public void WriteErrorResponse(Exception e)
			{
				try
				{
					String message = "";
					while (e != null)
					{
						message += e.Message + "\n";
						e = e.InnerException;
					}
					WriteErrorResponse(message);
				}
				catch (Exception)
				{
					WriteErrorResponse(S._S("unknown error - can't get error message from an exception"));
				}
			}

			/// <summary>
			/// Writes a grid-style payload: metaData with root "rows", empty fields, the exception
			/// text, and an empty rows array. The finally block completes the request even when
			/// writing fails.
			/// </summary>
			public void WriteErrorResponse(String message)
			{
				try
				{
					m_response.Clear();

					var writer = new JsonReadWrite.TextWriterJsonSink() { Writer = m_response.Output };
					writer.StartJson();
					writer.StartAttribute("metaData");
					writer.StartObject();
					writer.StartAttribute("root");
					writer.PutValue("rows");
					writer.StartAttribute("fields");
					writer.StartArray();
					writer.EndArray();
					writer.StartAttribute("exception");
					writer.PutValue(message);
					writer.EndObject();
					writer.StartAttribute("rows");
					writer.StartArray();
					writer.EndArray();
					writer.EndJson();
				}
				finally
				{
					SetCompleted();
				}
			}

			/// <summary>
			/// Writes uploadId and uploadHash as JSON. If that fails, the error response completes
			/// the request, and the return skips a second SetCompleted.
			/// </summary>
			public void WriteSuccessResponse(CachedAttachment attachment)
			{
				try
				{
					String uploadId = attachment.getId();
					String uploadHash = attachment.getHash();

					m_response.Clear();

					var writer = new JsonReadWrite.TextWriterJsonSink() { Writer = m_response.Output };
					writer.StartJson();
					writer.StartAttribute("uploadId");
					writer.PutValue(uploadId);
					writer.StartAttribute("uploadHash");
					writer.PutValue(uploadHash);
					writer.EndJson();
				}
				catch (Exception e)
				{
					WriteErrorResponse(e);
					return;
				}
				SetCompleted();
			}
		}
	}
}
