/*
 * Serves schema queries and attachment uploads over WCF REST, each call taking its session from
 * the request cookie. GetAllSchemaForObject maps a business object name to a table ref, loads that
 * table's read-only metadata and hands it to TableMetadataToXml. TableMetadataToXml writes one
 * element per field and marks which fields link elsewhere. It then opens a DataLayer connection to
 * load each linked table's metadata for a LinkedObjects section. GetAllAllowedObjectNames joins
 * every table ref into one comma-separated string, and AddAttachment copies the raw request body
 * into a byte array for AttachmentsController.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using SaaS.WebUI.Action;
using SaaS.WebUI.Handlers;
using Extensions = SaaS.WebUI.Extensions;
using System.IO;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.ServiceAPI
{
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
	public class SystemData : ISystemData
	{
		/// <summary>
		/// A name with no matching metadata throws instead of yielding empty XML; the XML is built
		/// with filterIncludedFields false, so every field of the table is written.
		/// </summary>
		[WebGet(UriTemplate = "/GetAllSchemaForObject/{businessObjectName}")]
		public string GetAllSchemaForObject(string businessObjectName)
		{
			SessionContext sessionContext = Extensions.HttpContextExtensions.GetSessionContextFromCookie(HttpContext.Current);
			var tableRef = MakeTableRef(businessObjectName);
			DataLayer.ISessionContext context = ((DataLayer.ISessionContext)sessionContext);
			var tableMetadata = DataLayer.Meta.Readonly.Get<ITableMetaData>(tableRef, context);
			if (tableMetadata == null)
			{
				throw new Exception("Object not found");
			}
			XmlDocument xd = TableMetadataToXml(tableMetadata, sessionContext, false);
			return xd.InnerXml;
		}

		/// <summary>
		/// Returns an empty string when no metadata exists; the connection stays open while the
		/// metadata is enumerated and is disposed as the method returns.
		/// </summary>
		[WebGet(UriTemplate = "/GetAllAllowedObjectNames")]
		public string GetAllAllowedObjectNames()
		{
			SessionContext sessionContext = Extensions.HttpContextExtensions.GetSessionContextFromCookie(HttpContext.Current);

			using (new DataLayer.Connection((ISessionContext)sessionContext))
			{
				var tableMetadatas = DataLayer.Meta.Readonly.GetAll<ITableMetaData>(sessionContext);
				string tableRefs = string.Empty;
				foreach (ITableMetaData tmd in tableMetadatas)
				{
					// An empty result means nothing has been added yet, so the first ref gets no
					// leading comma, e.g. "A#", then "A#,B#".
					if (string.IsNullOrEmpty(tableRefs))
					{
						tableRefs = tmd.TableRef;
					}
					else
					{
						tableRefs = tableRefs + "," + tmd.TableRef;
					}
				}
				return tableRefs;
			}
		}

		[WebInvoke(UriTemplate = "/AddAttachment")]
		public string  AddAttachment(AttachmentInfo attachmentInfo)
		{
			HttpContext current = HttpContext.Current;
			SessionContext sessionContext = Extensions.HttpContextExtensions.GetSessionContextFromCookie(current);

			// The entity gets the file name stripped of any directory part, while cmdData.fileName
			// keeps the name exactly as sent.
			var attachmentEntity = new AttachmentOp(sessionContext, null, Path.GetFileName(attachmentInfo.FileName));

			var cmdData = new DataLayer.ObjectAttachmentCommandData();
			cmdData.fileName = attachmentInfo.FileName;
			cmdData.ObjectType = "Attachment#";
			cmdData.ObjectId = attachmentInfo.ObjectRecId;
			// The buffer is sized from the whole stream length, and Convert.ToInt32 throws
			// OverflowException for a body over Int32.MaxValue bytes.
			int fileSize = Convert.ToInt32(current.Request.InputStream.Length);
			cmdData.fileData = new byte[fileSize];
			// WCF has read the body already, which leaves the request's stream at its end: the file is read from its start
			current.Request.InputStream.Position = 0;

			// Read may return fewer bytes than requested, so it loops until the buffer is full or
			// Read returns 0, e.g. a 10000-byte body read as 8192 then 1808.
			int offset = 0, read;
			while (offset < fileSize && (read = current.Request.InputStream.Read(cmdData.fileData, offset, fileSize - offset)) > 0)
				offset += read;

			var attachmentConfig = Extensions.ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(sessionContext.ApplicationID());

			AttachmentsController.InsertAttachment(new ExecuteAction(), attachmentEntity, attachmentConfig, cmdData);
			return "return";
		}

		/// <summary>
		/// Throws HttpException when RoleRecIds or UserRecId is null or empty, checking the roles
		/// first.
		/// </summary>
		private void ValidateUserRoleAssignmentInfo(UserRoleAssignmentInfo roleAssignmentInfo)
		{
			if (string.IsNullOrEmpty(roleAssignmentInfo.RoleRecIds))
			{
				throw new HttpException("no role info provided");
			}
			if (string.IsNullOrEmpty(roleAssignmentInfo.UserRecId))
			{
				throw new HttpException("no user recid info provided");
			}
		}

		/// <summary>
		/// Convert to  table name format
		/// </summary>
		/// <param name="businessObjectName"></param>
		/// <returns></returns>
		private string MakeTableRef(string businessObjectName)
		{
			string tableRef = string.Empty;
			if (businessObjectName.Contains('.'))
			{
				tableRef = businessObjectName.Replace('.', '#');
			}
			else
			{
				tableRef = businessObjectName + "#";
			}
			return tableRef;
		}

		/// <summary>
		/// Builds a BusinessObject document holding TableName, Fields and LinkedObjects; field
		/// order follows the enumeration order of tmd.Fields.
		/// </summary>
		private XmlDocument TableMetadataToXml(ITableMetaData tmd, DataLayer.ISessionContext context, bool filterIncludedFields)
		{
			XmlDocument xd = new XmlDocument();
			XmlDeclaration newChild = xd.CreateXmlDeclaration("1.0", "utf-8", null);
			XmlElement newElem = xd.CreateElement("BusinessObject");

			xd.InsertBefore(newChild, xd.DocumentElement);
			xd.AppendChild(newElem);

			// Add TableName first.
			XmlElement tableNameElem = xd.CreateElement("TableName");
			tableNameElem.InnerText = tmd.TableName;
			newElem.AppendChild(tableNameElem);

			// Add fields information.

			// <Fields>.
			XmlElement fieldsElements = xd.CreateElement("Fields");
			newElem.AppendChild(fieldsElements);

			// <Field> elements.
			foreach (KeyValuePair<String, IFieldMetaData> fieldPair in (IReadOnlyDictionary<String, IFieldMetaData>)tmd.Fields)
			{
				var fieldName = fieldPair.Key;
				var fmd = fieldPair.Value;
				// With the filter off every field passes; with it on, ShouldIncludeFieldInXML
				// decides.
				if (!filterIncludedFields || (filterIncludedFields && ShouldIncludeFieldInXML(fmd)))
				{
					XmlElement fieldElem = xd.CreateElement("Field");
					// Add <FieldName>.
					AddElement(xd, fieldElem, "FieldName", fmd.FieldName);
					// Add <DisplayName>.
					AddElement(xd, fieldElem, "DisplayName", fmd.DisplayName);
					// Add <DataType>
					AddElement(xd, fieldElem, "DataType", fmd.DataType.ToString());
					// Add <Length>
					AddElement(xd, fieldElem, "Length", fmd.Length.ToString());
					// Add <HideFromUI>
					AddElement(xd, fieldElem, "HideFromUI", fmd.HideFromUI.ToString());
					// Add <System>
					AddElement(xd, fieldElem, "System", fmd.System.ToString());

					// IsValidated is "true" only when the field name is a key of ValidatedFields.
					if (tmd.ValidatedFields.ContainsKey(fmd.FieldName))
					{
						AddElement(xd, fieldElem, "IsValidated", "true");
					}
					else
					{
						AddElement(xd, fieldElem, "IsValidated", "false");
					}

					// Add <Link>

					// First check if this is an actual Link (ie ForeignKey
					if (fmd.Link != null)
					{
						var linkTableRef = fmd.Link.LinkTableRef;
						XmlElement linkElem = xd.CreateElement("Link");
						linkElem.InnerText = linkTableRef;
						fieldElem.AppendChild(linkElem);
						fieldElem.SetAttribute("IsLinked", "true");
					} else if (SubPropertyLinkTypeCheck(fmd.FieldName, tmd.Fields)) {
						XmlElement linkElem = xd.CreateElement("Link");
						linkElem.InnerText = string.Empty;
						fieldElem.AppendChild(linkElem);
						fieldElem.SetAttribute("IsLinked", "true");
					}
					else {
						fieldElem.SetAttribute("IsLinked", "false");
					}
					fieldsElements.AppendChild(fieldElem);
				}
			}
			using (new DataLayer.Connection(context))
			{
				// The XPath picks only Field elements with a Link child, which are the fields
				// marked IsLinked="true".
				XmlNodeList fieldsNodes = xd.SelectNodes("/BusinessObject/Fields/Field[Link]");
				XmlElement linkedFields = xd.CreateElement("LinkedObjects");
				foreach (XmlNode fieldElem in fieldsNodes)
				{
					// add linked fields to linkedObjects area
					var fName = fieldElem.SelectSingleNode("FieldName").InnerText;

					var typeRef = fieldElem.SelectSingleNode("Link").InnerText;
					if (!string.IsNullOrEmpty(typeRef))
					{
						// We create a new fields element to reuse the [fields/field] path for both objects
						XmlElement fs = xd.CreateElement("Fields");

						// A link target without metadata aborts the whole document with an
						// exception.
						ITableMetaData linkTableMetaData = DataLayer.Meta.Readonly.Get<ITableMetaData>(typeRef, context);

						if (linkTableMetaData == null)
						{
							throw new Exception("link Object definition not found");
						}

						// Each linked field yields one Link element named after the source field,
						// listing the linked table's field names filtered by the same rule as the
						// main fields.
						XmlElement le = xd.CreateElement("Link");
						le.SetAttribute("Name", fName);
						foreach (KeyValuePair<String, IFieldMetaData> fieldPair in linkTableMetaData.Fields)
						{
							var fieldName = fieldPair.Key;
							var linkfmd = fieldPair.Value;
							if (!filterIncludedFields || (filterIncludedFields && ShouldIncludeFieldInXML(linkfmd)))
							{
								XmlElement linkedFieldElement = xd.CreateElement("Field");
								linkedFieldElement.SetAttribute("name", linkfmd.FieldName);
								le.AppendChild(linkedFieldElement);
							}
						}
						linkedFields.AppendChild(le);
					}
				}
				// LinkedObjects is appended even when empty; returning inside the using block
				// disposes the connection after the document is complete.
				newElem.AppendChild(linkedFields);
				return xd;
			}
		}

		/// <summary>
		/// Returns true as soon as both suffixed names have been seen, in any order, e.g. "Owner"
		/// needs "Owner_RecID" and "Owner_Category"; == makes the match case-sensitive.
		/// </summary>
		private Boolean SubPropertyLinkTypeCheck(String potentialParentFieldName, IReadOnlyDictionary<string, IFieldMetaData> objectFieldMetaData)
		{
			Boolean foundRecID = false;
			Boolean foundCategory = false;

			var fmdFields = new List<IFieldMetaData>(objectFieldMetaData.Values);
			
			foreach (IFieldMetaData ifmd in fmdFields)
			{
				String s = ifmd.FieldName;
				if (s == (potentialParentFieldName + "_RecID"))
				{
					foundRecID = true;
				}
				if (s == (potentialParentFieldName + "_Category"))
				{
					foundCategory = true;
				}
				if (foundRecID && foundCategory)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the new child element after appending it; InnerText escapes any markup
		/// characters in the value.
		/// </summary>
		private XmlElement AddElement(XmlDocument xd, XmlNode parentNode, String nodeName, String nodeValue)
		{
			XmlElement elem = xd.CreateElement(nodeName);
			elem.InnerText = nodeValue;
			parentNode.AppendChild(elem);
			return elem;
		}

		// Whether a field metadata should be put into the XML
		private Boolean ShouldIncludeFieldInXML(IFieldMetaData fmd)
		{
			if (fmd.HideFromUI)
			{
				// hidden fields are included only when they are links
				if (fmd.Link != null)
				{
					return true;
				}
				return false;
			}
			else // not hidden from UI
			{
				// show fields which are not system fields
				if (fmd.System)
				{
					return false;
				}
				return true;
			}
		}

	}
}
