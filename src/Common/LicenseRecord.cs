/*
 * Holds one license activation: user name, start and end dates, issue time, a numeric code,
 * machine fields and an active flag. A record is built from values, with IssuedDate stamped as the
 * current time, or by parsing an activation XML document. ToXmlString writes the XML form and
 * ToString writes a readable summary. DaysRemaining and HasDaysRemaining compare EndDate with the
 * clock on each read, and IsCurrent compares the activation date with the build date from
 * LicenseDates.GetLicenseDate.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace elnoTo.Common
{
	internal class LicenseRecord
	{
		string _UserName;
		DateTime _ActivationDate;
		DateTime _SubscriptionValidUntil;
		DateTime _CreatedAt;
		string _MachineName;
		string _MachineMAC;
		UInt64 _AchievementCode;
		bool _Active;
		ActivationError _Error;

		public string LicenseName
		{
			get
			{
				return _UserName;
			}
			set
			{
				_UserName = value;
			}
		}
		public DateTime StartDate
		{
			get
			{
				return _ActivationDate;
			}
			set
			{
				_ActivationDate = value;
			}
		}
		public DateTime EndDate
		{
			get
			{
				return _SubscriptionValidUntil;
			}
			set
			{
				_SubscriptionValidUntil = value;
			}
		}
		public DateTime IssuedDate
		{
			get
			{
				return _CreatedAt;
			}
			set
			{
				_CreatedAt = value;
			}
		}
		/// <summary>
		/// OwnerName reads and writes _MachineName, and ProductKey below reads and writes
		/// _MachineMAC, so search by both the property and the field name when tracing a value.
		/// </summary>
		public string OwnerName
		{
			get
			{
				return _MachineName;
			}
			set
			{
				_MachineName = value;
			}
		}
		public string ProductKey
		{
			get
			{
				return _MachineMAC;
			}
			set
			{
				_MachineMAC = value;
			}
		}
		/// <summary>
		/// MachineId maps to _AchievementCode, and both the XML and summary forms write it as a
		/// plain decimal UInt64.
		/// </summary>
		public UInt64 MachineId
		{
			get
			{
				return _AchievementCode;
			}
			set
			{
				_AchievementCode = value;
			}
		}
		public bool IsActivated
		{
			get
			{
				return _Active;
			}
			set
			{
				_Active = value;
			}
		}
		public ActivationError Error
		{
			get
			{
				return _Error;
			}
			set
			{
				_Error = value;
			}
		}

		/// <summary>
		/// Gives whole days until EndDate, never negative. Convert.ToInt32 rounds the fractional
		/// day count to the nearest integer, with halves going to the even number: 2.6 days left
		/// gives 3, 2.5 gives 2 and 0.4 gives 0. A past EndDate gives a negative count that
		/// Math.Max lifts to 0.
		/// </summary>
		public int DaysRemaining
		{
			get
			{
				return Math.Max(Convert.ToInt32((EndDate - DateTime.Now).TotalDays), 0);
			}
		}

		public bool HasDaysRemaining
		{
			get
			{
				return DaysRemaining > 0;
			}
		}

		public override string ToString()
		{
			return EmbeddedResourceLoader.GetCachedString(41498) + LicenseName + EmbeddedResourceLoader.GetCachedString(41488) + StartDate.ToShortDateString() + EmbeddedResourceLoader.GetCachedString(41478) + EndDate.ToShortDateString() + EmbeddedResourceLoader.GetCachedString(41524) + MachineId + EmbeddedResourceLoader.GetCachedString(41511) + IsActivated;
		}

		/// <summary>
		/// Each date is written as DateTime.ToBinary of its Date part, so the time of day is
		/// dropped. A StartDate at 14:30 comes back at midnight when the string constructor parses
		/// it.
		/// </summary>
		public string ToXmlString()
		{
			return EmbeddedResourceLoader.GetCachedString(41555) + System.Security.SecurityElement.Escape(LicenseName) +
					EmbeddedResourceLoader.GetCachedString(41556) + StartDate.Date.ToBinary() +
					EmbeddedResourceLoader.GetCachedString(41539) + EndDate.Date.ToBinary() +
					EmbeddedResourceLoader.GetCachedString(41593) + IssuedDate.Date.ToBinary() +
					EmbeddedResourceLoader.GetCachedString(41584) + MachineId +
					EmbeddedResourceLoader.GetCachedString(41576) + OwnerName +
					EmbeddedResourceLoader.GetCachedString(41568) + ProductKey +
					EmbeddedResourceLoader.GetCachedString(41368) + IsActivated.ToString() +
					EmbeddedResourceLoader.GetCachedString(41360);
		}

		public LicenseRecord()
		{
		}

		public LicenseRecord(String UserName, DateTime SubscriptionValidUntil, DateTime ActivationDate, UInt64 AchievementCode, string MachineName, string MachineMAC, bool Active)
		{
			this._UserName = UserName;
			this._ActivationDate = ActivationDate;
			this._SubscriptionValidUntil = SubscriptionValidUntil;
			this._CreatedAt = DateTime.Now;
			this._AchievementCode = AchievementCode;
			this._MachineName = MachineName;
			this._MachineMAC = MachineMAC;
			this._Active = Active;

		}
		/// <summary>
		/// True when the activation date is on or after this assembly's build time as read from its
		/// PE header.
		/// </summary>
		public bool IsCurrent
		{
			get
			{
				return _ActivationDate >= elnoTo.License.LicenseDates.GetLicenseDate();
			}
		}

		/// <summary>
		/// Each field is read from the node that a cached XPath selects. A missing node makes
		/// InnerText throw NullReferenceException, and non-numeric text makes Convert throw
		/// FormatException, so one bad node fails the whole constructor. ProductKey and Error are
		/// not read here and keep their default values.
		/// </summary>
		public LicenseRecord(string activationfilecontents)
		{
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			// A null resolver keeps LoadXml from fetching any external DTD or entity that the
			// document references.
			doc.XmlResolver = null;
			doc.LoadXml(activationfilecontents);
			this._UserName = doc.SelectSingleNode(EmbeddedResourceLoader.GetCachedString(41359)).InnerText;

			string acdate = doc.SelectSingleNode(EmbeddedResourceLoader.GetCachedString(41346)).InnerText;
			this._ActivationDate = DateTime.FromBinary(Convert.ToInt64(acdate));

			string validuntil = doc.SelectSingleNode(EmbeddedResourceLoader.GetCachedString(41348)).InnerText;
			this._SubscriptionValidUntil = DateTime.FromBinary(Convert.ToInt64(validuntil));

			this._AchievementCode = Convert.ToUInt64(doc.SelectSingleNode(EmbeddedResourceLoader.GetCachedString(41406)).InnerText);
			this._Active = Convert.ToBoolean(doc.SelectSingleNode(EmbeddedResourceLoader.GetCachedString(41393)).InnerText);
			this._CreatedAt = DateTime.FromBinary(Convert.ToInt64(doc.SelectSingleNode(EmbeddedResourceLoader.GetCachedString(41396)).InnerText));
			this._MachineName = doc.SelectSingleNode(EmbeddedResourceLoader.GetCachedString(41391)).InnerText;

		}
	}

}
