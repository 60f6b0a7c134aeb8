using System;
using BadgeMaker.DigitalIDs;

namespace BadgeMaker
{
	/// <summary>
	/// What a data view knows of a record without loading its values.
	/// </summary>
	public class PersonRecordInfo
	{
		public PersonRecordInfo(long id, long version, long? cardDesignID, DigitalIdStatus digitalIdStatus, DigitalIdStatus walletPassStatus, DigitalIdStatus managedCredentialStatus, DateTime? statusCheckExpiryDate, bool? isStatusCheckOutOfDate)
		{
			ID = id;
			Version = version;
			CardDesignID = cardDesignID;
			DigitalIdStatus = digitalIdStatus;
			StatusCheckExpiryDate = statusCheckExpiryDate;
			IsStatusCheckOutOfDate = isStatusCheckOutOfDate;
		}

		public long ID { get; }
		public long Version { get; }
		public long? CardDesignID { get; }

		/// <summary>
		/// The status of the PDF digital ID.
		/// </summary>
		public DigitalIdStatus DigitalIdStatus { get; }

		public DateTime? StatusCheckExpiryDate { get; }
		public bool? IsStatusCheckOutOfDate { get; }
		public bool HasStatusCheck => StatusCheckExpiryDate != null;
	}
}
