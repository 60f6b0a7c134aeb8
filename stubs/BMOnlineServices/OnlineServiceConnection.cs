// Stand-in for the maker's online server (BMOnlineServices): digital IDs, status checks and credits, kept in process.
// The billing and sign-in services are not rebuilt: the licence key is passed on and neither checked nor made,
// and credits come only from a test's own AddCredits call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BMOnlineServices.DigitalID;
using BMOnlineServices.StatusCheck;

namespace BMOnlineServices
{
	public enum ResultCode
	{
		Success,
		InsufficientBalance,
		AlreadyRevoked,
		Expired,
		NotFound
	}

	public class ApiResponse<T>
	{
		public ApiResponse(ResultCode result, T data)
		{
			Result = result;
			Data = data;
		}

		public ResultCode Result { get; }
		public T Data { get; }
	}

	public class OnlineServiceConnection
	{
		private class DigitalIDEntry
		{
			public Guid ProjectID;
			public DigitalIDStatus Status;
			public DateTimeOffset? ExpirationDate;

			public DigitalIDStatus CurrentStatus => Status != DigitalIDStatus.Revoked && ExpirationDate <= DateTimeOffset.UtcNow ? DigitalIDStatus.Expired : Status;
		}

		private class StatusCheckEntry
		{
			public Guid ID;
			public DateTime DataExpiryDate;
			public bool Revoked;
		}

		private readonly object _lock = new object();
		private readonly Dictionary<Guid, DigitalIDEntry> _digitalIDs = new Dictionary<Guid, DigitalIDEntry>();
		private readonly Dictionary<(Guid, long), StatusCheckEntry> _statusChecks = new Dictionary<(Guid, long), StatusCheckEntry>();
		private decimal _balance;

		/// <summary>For tests only: the licence key passed with the last call, so a test sees which key reaches the server.</summary>
		public string LastLicenseKey { get; private set; }

		/// <summary>For tests only: credits the account, as a purchase would.</summary>
		public void AddCredits(decimal credits)
		{
			lock (_lock)
				_balance += credits;
		}

		/// <summary>For tests only: changes a digital ID's status on the server side (e.g. the holder activated it, or it was revoked or expired there).</summary>
		public void SetDigitalIDStatus(Guid documentID, DigitalIDStatus status)
		{
			lock (_lock)
				_digitalIDs[documentID].Status = status;
		}

		public Task<ApiResponse<IDictionary<Guid, DigitalIDStatus>>> GetDigitalIDStatusesAsync(Guid projectID, Guid[] digitalIdIDs, string licenseKey)
		{
			LastLicenseKey = licenseKey;
			lock (_lock)
			{
				IDictionary<Guid, DigitalIDStatus> statuses = digitalIdIDs.Distinct()
					.Where(id => _digitalIDs.TryGetValue(id, out var entry) && entry.ProjectID == projectID)
					.ToDictionary(id => id, id => _digitalIDs[id].CurrentStatus);
				return Task.FromResult(new ApiResponse<IDictionary<Guid, DigitalIDStatus>>(ResultCode.Success, statuses));
			}
		}

		public Task<ApiResponse<decimal>> SendDigitalIDAsync(Guid projectID, Guid documentID, Stream package, string emailAddress, string licenseKey, DateTimeOffset? expirationDate)
		{
			LastLicenseKey = licenseKey;
			lock (_lock)
			{
				if (!TryCharge())
					return Task.FromResult(new ApiResponse<decimal>(ResultCode.InsufficientBalance, _balance));
				_digitalIDs[documentID] = new DigitalIDEntry { ProjectID = projectID, Status = DigitalIDStatus.None, ExpirationDate = expirationDate };
				return Task.FromResult(new ApiResponse<decimal>(ResultCode.Success, _balance));
			}
		}

		public Task<ApiResponse<decimal>> UpdateDigitalIDAsync(Guid documentID, Stream package, Guid jobID, string licenseKey, DateTimeOffset? newValidityEndDate)
		{
			LastLicenseKey = licenseKey;
			lock (_lock)
			{
				var result = !_digitalIDs.TryGetValue(documentID, out var entry) ? ResultCode.NotFound
					: entry.CurrentStatus == DigitalIDStatus.Revoked ? ResultCode.AlreadyRevoked
					: entry.CurrentStatus == DigitalIDStatus.Expired ? ResultCode.Expired
					: !TryCharge() ? ResultCode.InsufficientBalance
					: ResultCode.Success;
				if (result == ResultCode.Success && newValidityEndDate != null)
					entry.ExpirationDate = newValidityEndDate;
				return Task.FromResult(new ApiResponse<decimal>(result, _balance));
			}
		}

		public Task<ApiResponse<DigitalIDStatus?>> RevokeDigitalIDAsync(Guid projectID, Guid documentID, string licenseKey)
		{
			LastLicenseKey = licenseKey;
			lock (_lock)
			{
				if (!_digitalIDs.TryGetValue(documentID, out var entry) || entry.ProjectID != projectID)
					return Task.FromResult(new ApiResponse<DigitalIDStatus?>(ResultCode.NotFound, null));
				var status = entry.CurrentStatus;
				if (status == DigitalIDStatus.Revoked || status == DigitalIDStatus.Expired)
					return Task.FromResult(new ApiResponse<DigitalIDStatus?>(status == DigitalIDStatus.Revoked ? ResultCode.AlreadyRevoked : ResultCode.Expired, status));
				entry.Status = DigitalIDStatus.Revoked;
				return Task.FromResult(new ApiResponse<DigitalIDStatus?>(ResultCode.Success, DigitalIDStatus.Revoked));
			}
		}

		public Task<ApiResponse<UpdateStatusCheckResult>> UpdateStatusCheckAsync(Guid jobID, Guid projectID, long recordID, long templateID, Dictionary<string, string> data, bool create, Dictionary<StatusCheckImageType, Stream> images, string licenseKey)
		{
			LastLicenseKey = licenseKey;
			lock (_lock)
			{
				if (!TryCharge())
					return Task.FromResult(new ApiResponse<UpdateStatusCheckResult>(ResultCode.InsufficientBalance, null));
				// Create replaces the record's status check with a new one (new URL); update keeps a live one's URL.
				if (create || !_statusChecks.TryGetValue((projectID, recordID), out var entry) || entry.Revoked)
					_statusChecks[(projectID, recordID)] = entry = new StatusCheckEntry { ID = Guid.NewGuid() };
				entry.DataExpiryDate = DateTime.Now.AddYears(1);
				return Task.FromResult(new ApiResponse<UpdateStatusCheckResult>(ResultCode.Success, new UpdateStatusCheckResult("https://status.invalid/" + entry.ID.ToString("N"), entry.DataExpiryDate, _balance)));
			}
		}

		public Task<ApiResponse<RevokeStatusChecksResult>> RevokeStatusChecksAsync(Guid projectID, long[] recordIDs, string licenseKey)
		{
			LastLicenseKey = licenseKey;
			lock (_lock)
			{
				var results = new Dictionary<long, ResultCode>();
				foreach (var recordID in recordIDs)
				{
					if (!_statusChecks.TryGetValue((projectID, recordID), out var entry))
						results[recordID] = ResultCode.NotFound;
					else
					{
						results[recordID] = entry.Revoked ? ResultCode.AlreadyRevoked : ResultCode.Success;
						entry.Revoked = true;
					}
				}
				return Task.FromResult(new ApiResponse<RevokeStatusChecksResult>(ResultCode.Success, new RevokeStatusChecksResult(results, _balance)));
			}
		}

		private bool TryCharge()
		{
			if (_balance < 1)
				return false;
			_balance--;
			return true;
		}
	}
}

namespace BMOnlineServices.DigitalID
{
	public enum DigitalIDStatus
	{
		None,
		NotificationFailure,
		Active,
		Rejected,
		Revoked,
		Expired
	}
}

namespace BMOnlineServices.StatusCheck
{
	public enum StatusCheckImageType
	{
		PassportPhoto,
		Signature
	}

	public class UpdateStatusCheckResult
	{
		public UpdateStatusCheckResult(string statusCheckUrl, DateTime dataExpiryDate, decimal balance)
		{
			StatusCheckUrl = statusCheckUrl;
			DataExpiryDate = dataExpiryDate;
			Balance = balance;
		}

		public string StatusCheckUrl { get; }
		public DateTime DataExpiryDate { get; }
		public decimal Balance { get; }
	}

	public class RevokeStatusChecksResult
	{
		public RevokeStatusChecksResult(IDictionary<long, ResultCode> results, decimal balance)
		{
			Results = results;
			Balance = balance;
		}

		public IDictionary<long, ResultCode> Results { get; }
		public decimal Balance { get; }
	}
}
