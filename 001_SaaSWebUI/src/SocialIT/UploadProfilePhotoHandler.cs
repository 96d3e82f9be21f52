/*
 * Accepts a multipart post that updates the current user's social profile and can also upload,
 * replace or clear the photo. DoRequest reads the form, validates and re-encodes the first
 * uploaded file, wraps everything in a ProfileForSocial and passes it to UpdateProfile.
 * UpdateProfile writes only the columns whose client names appear in the colon-separated
 * updateFields list, then runs them through one ObjectTransaction and commits. ProcessRequest
 * reports either a success marker or the exception message as JSON text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using DataLayer;
using Newtonsoft.Json;
using SaaS.WebUI.Action;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.SocialIT
{
    public class UploadProfilePhotoHandler : IHttpHandler
    {
        /// <summary>
        /// Column names on the user record; AddUpdateFields maps client field names onto these.
        /// </summary>
        private const string Photo = "EmployeePhoto";
        private const string PName = "EmployeePhotoName";
        private const string PRevision = "EmployeePhotoRevision";
        private const string DisplayName = "DisplayName";
        private const string Phone1 = "Phone1";
        private const string Phone2 = "Phone2";
        private const string Mail = "PrimaryEmail";

        // This is sensible because of Individual_.Deprecated_Response_ column has to be deleted
        private const string Desc = "EmployeeInformation";

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/html";
            string returnString;
            try
            {
                DoRequest(context);
                returnString = "{'success':true}";
            }
            catch (Exception ex)
            {
                // Any exception from DoRequest becomes the response body as a JSON string of its
                // message, so the client receives text rather than an error status.
                returnString = JsonConvert.SerializeObject(ex.Message);
            }
            context.Response.Write(returnString);
        }

        public bool IsReusable
        {
            get { return false; }
        }

        private void DoRequest(object x)
        {
            var context = (HttpContext) x;
            HttpRequest request = context.Request;

            // Only the first uploaded file is used. Its form key becomes the client field name
            // that must appear in updateFields for the photo column to be written.
            var photoFile = context.Request.Files.Count > 0
                                ? context.Request.Files[0] : null;
            var photoField = context.Request.Files.Count > 0
                                 ? context.Request.Files.AllKeys[0] : null;
            var sessionContext = new SessionContext(ContextConverter.Convert(HttpContext.Current));

            byte[] photoToSave = null;
            string fileName = null;

            var removePhoto = request.Params["removePhoto"];
            var currentPhotoName = request.Params["currentPhotoName"];

            var updateFields = request.Params["updateFields"];

            // A new photo is taken only when removePhoto is absent and the file is non-empty;
            // Image.FromStream throws for data that is not an image.
            if (removePhoto == null && photoFile != null && photoFile.ContentLength > 0)
            {
                using (var file = Image.FromStream(photoFile.InputStream))
                {
                    var type = photoFile.ContentType;
                    if (photoFile.ContentType.Contains("image"))
                    {
                        // The limit is 2000 kB in whole kilobytes: 2,048,999 bytes gives 2000 and
                        // passes, while 2,049,024 gives 2001 and fails.
                        if (!IsImageHasValidSize(2000u, photoFile.InputStream))
                        {
                            throw new Exception(S._S("Image size has exceeded upload limit {0} kB.", ContextConverter.Convert(HttpContext.Current), 2000u));
                        }

                        // Re-encodes the decoded image in the format named by the content type;
                        // unsupported types throw.
                        photoToSave = ImageToByteArray(file, GetFormatFromContentType(type));
                        fileName = request.Params["photoName"];
                    }
                }
            }

            // True when the photo is neither removed nor replaced and the client names an existing
            // photo.
            var keepOriginalPhoto = removePhoto == null && String.IsNullOrEmpty(fileName) && !String.IsNullOrEmpty(currentPhotoName);
            var revision = request.Params["revision"] ?? "0";
            var modifiedFields = new List<string>();
            // A value such as "primaryPhone:personalInfo" becomes the list of client names that
            // may be written.
            if (updateFields != null && updateFields.Length > 0)
            {
                modifiedFields = new List<string>(updateFields.Split(':'));
            }

            var profile = new ProfileForSocial(
                request.Params["displayName"],
                request.Params["primaryPhone"],
                request.Params["alterPhone"],
                request.Params["primaryEmail"],
                request.Params["alterEmail"],
                request.Params["personalInfo"],
                sessionContext.LoginID(),
                request.Params["recId"],
                fileName,
                photoToSave != null ? Convert.ToBase64String(photoToSave) : null,
                new Size(),
                Convert.ToInt16(revision));

            UpdateProfile(context, profile, keepOriginalPhoto, photoField, modifiedFields);
        }

        #region "DB transactions"

        private void UpdateProfile(HttpContext ctx, ProfileForSocial profile, bool keepOriginalPhoto, string photoField, List<string> modifiedFields)
        {
            var sessionContext = new SessionContext(ContextConverter.Convert(ctx));
            var saveResponse = new SaveAndActionResponse();
            var isSelfService = IsSelfServiceUser(ctx);

            using (var transaction = new ObjectTransaction(sessionContext))
            {
                var connection = transaction.GetConnection();
                var response = saveResponse.errors;

                var fields = new Dictionary<string, object>();

                // With a new photo, photoName and revision are added to the allowed list so they
                // are always written with it; the photo bytes still need the upload's form key in
                // that list.
                if (!String.IsNullOrEmpty(profile.EmployeePhotoName) && !String.IsNullOrEmpty(profile.EmployeePhoto) && !String.IsNullOrEmpty(photoField))
                {
                    var photo = Convert.FromBase64String(profile.EmployeePhoto);
                    modifiedFields.Add("photoName");
                    modifiedFields.Add("revision");
                    AddUpdateFields(photoField, Photo, modifiedFields, fields, photo);
                    AddUpdateFields("photoName", PName, modifiedFields, fields, profile.EmployeePhotoName);
                    // The revision wraps within 0 to 99: 5 becomes 6, and 99 becomes 0.
                    AddUpdateFields("revision", PRevision, modifiedFields, fields, ((profile.EmployeePhotoRevision + 1) % 100));//Need to change the revision to avoid caching of photos in browser.
                }
                else if (!keepOriginalPhoto && (!String.IsNullOrEmpty(photoField)))
                {
                    // Clears the photo and its name when the original is not kept. This branch
                    // needs photoField, which is set only when the request carried a file part.
                    modifiedFields.Add("photoName");
                    modifiedFields.Add("revision");
                    AddUpdateFields(photoField, Photo, modifiedFields, fields, null);
                    AddUpdateFields("photoName", PName, modifiedFields, fields, null);
                    AddUpdateFields("revision", PRevision, modifiedFields, fields, ((profile.EmployeePhotoRevision + 1) % 100));//Need to change the revision to avoid caching of photos in browser.
                }

                // Self-service users cannot change phone numbers; their posted values are ignored
                // even when listed.
                if (!isSelfService)
                {
                    AddUpdateFields("primaryPhone", Phone1, modifiedFields, fields, profile.PrimaryPhone);
                    AddUpdateFields("alterPhone", Phone2, modifiedFields, fields, profile.AlternativePhone);
                }
                // personalInfo is stored in the EmployeeInformation column.
                AddUpdateFields("personalInfo", Desc, modifiedFields, fields, profile.PersonalInfo);

                // The row is found in the current user's table by login id and by the RecID from
                // the form; errors collect in saveResponse.errors.
                transaction.AddUpdate(IdentityStore.GetCurrentUserTableRefByLoginId(sessionContext.LoginID(), connection), profile.RecID, fields, response);
                transaction.Execute(response, new ExecuteAction(), saveResponse);
                transaction.Commit();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Adds the column only when its client name is listed; a null value is written as null,
        /// which clears the column.
        /// </summary>
        private static void AddUpdateFields(string updateField, string dbField, List<string> modifiedFields, Dictionary<string, object> fields, object value)
        {
            if (modifiedFields.Contains(updateField))
            {
                fields.Add(dbField, value);
            }
        }

        private static bool IsSelfServiceUser(HttpContext context)
        {
            var ctx = ContextConverter.Convert(context);
            var currentRequest = new CurrentRequest(ctx.Request);
            return currentRequest.SelfServiceRole;
        }

        #endregion

        #region "Image manipulation"

        private static byte[] ImageToByteArray(Image thumbnail, ImageFormat format)
        {
            using (var ms = new MemoryStream())
            {
                thumbnail.Save(ms, format);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Checks png, gif, bmp and jpeg in that order against the lower-cased type. "image/pjpeg"
        /// matches jpeg, but "image/jpg" matches nothing and throws.
        /// </summary>
        private ImageFormat GetFormatFromContentType(string type)
        {
            var png = new Regex("image/.*?png");
            var gif = new Regex("image/.*?gif");
            var bmp = new Regex("image/.*?bmp");
            var jpg = new Regex("image/.*?jpeg");
            var contentType = type.ToLower();
            if (png.IsMatch(contentType))
            {
                return ImageFormat.Png;
            }

            if (gif.IsMatch(contentType))
            {
                return ImageFormat.Gif;
            }

            if (bmp.IsMatch(contentType))
            {
                return ImageFormat.Bmp;
            }

            if (jpg.IsMatch(contentType))
            {
                return ImageFormat.Jpeg;
            }

            throw new Exception(String.Format("Unsupported content type '{0}'", type));
        }

        #endregion
        /// <summary>
        /// Decodes the stream once as a check, then compares its length in whole kilobytes with
        /// maxSize.
        /// </summary>
        private static bool IsImageHasValidSize(uint maxSize, Stream imgStream)
        {
            Image.FromStream(imgStream).Dispose();
            return (imgStream.Length/1024) <= maxSize;
        }
    }
}
