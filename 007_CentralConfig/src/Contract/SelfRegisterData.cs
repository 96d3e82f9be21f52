/*
 * Serializable self-registration details: login id, first, middle and last name, primary email and
 * phone, and address, city, state, zip and country.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class SelfRegisterData
	{
		public string LoginId { get; set; }

		public string FirstName { get; set; }

		public string MiddleName { get; set; }

		public string LastName { get; set; }

		public string PrimaryEmail { get; set; }

		public string PrimaryPhone { get; set; }

		public string Address { get; set; }

		public string City { get; set; }

		public string State { get; set; }

		public string Zip { get; set; }

		public string Country { get; set; }
	}
}
