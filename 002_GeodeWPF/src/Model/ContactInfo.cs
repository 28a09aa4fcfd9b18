/*
 * Serializable record of one contact: person, organization, position, address parts, email, fax
 * and voice. Every property is an unvalidated string auto-property, so any of them may be null.
 */
using System;

namespace GeodeWPF.Model
{
	[Serializable]
	public class ContactInfo
	{
		#region Properties

		public string PersonName
		{
			get;
			set;
		}

		public string Organization
		{
			get;
			set;
		}

		public string Position
		{
			get;
			set;
		}

		public string AddressType
		{
			get;
			set;
		}

		public string Address
		{
			get;
			set;
		}

		public string City
		{
			get;
			set;
		}

		public string StateOrProvince
		{
			get;
			set;
		}

		public string Country
		{
			get;
			set;
		}

		public string PostalCode
		{
			get;
			set;
		}

		public string Email
		{
			get;
			set;
		}

		public string Fax
		{
			get;
			set;
		}

		public string Voice
		{
			get;
			set;
		}

		#endregion
	}
}
