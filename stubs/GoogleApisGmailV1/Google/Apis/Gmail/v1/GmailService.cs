// Stands in for the Gmail API client (Google.Apis.Gmail.v1) (no NuGet package here): Google.Apis.Gmail.v1.GmailService.
using System.Collections.Generic;
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1
{
	public class GmailService : BaseClientService
	{
		public GmailService()
			: this(new Initializer())
		{
		}

		public GmailService(Initializer initializer)
			: base(initializer)
		{
			Users = new UsersResource(this);
		}

		public virtual UsersResource Users { get; private set; }

		public override IList<string> Features
		{
			get { return new string[0]; }
		}

		public override string Name
		{
			get { return "gmail"; }
		}

		public override string BaseUri
		{
			get { return BaseUriOverride ?? "https://gmail.googleapis.com/"; }
		}

		public override string BasePath
		{
			get { return ""; }
		}

		/// <summary>
		/// Only three Gmail scopes are defined in this stub, unlike the library's Scope class,
		/// which also has others such as GmailReadonly and GmailModify.
		/// </summary>
		public class Scope
		{
			public static string MailGoogleCom = "https://mail.google.com/";

			public static string GmailSend = "https://www.googleapis.com/auth/gmail.send";

			public static string GmailLabels = "https://www.googleapis.com/auth/gmail.labels";
		}
	}
}
