using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Data.DataStores.Querying;

namespace BadgeMaker
{
	/// <summary>
	/// A data view holding the IDs of its records in view order; the project keeps it current through ModifyRecordIDs.
	/// </summary>
	internal abstract class ProjectDataViewBase : IProjectDataView
	{
		private readonly object _recordInfosLock = new object();
		protected bool _isDisposed;
		protected PersonRecordInfo[] _sortedRecordInfos;
		private Dictionary<long, int> _recordIDPositions;

		protected ProjectDataViewBase(int dataViewID, Operation filter, OrderTerm order, IEnumerable<PersonRecordInfo> sortedRecordInfos)
		{
			DataViewID = dataViewID;
			Filter = filter;
			Order = order;
			_sortedRecordInfos = sortedRecordInfos.ToArray();
		}

		public event DataViewChangedEventHandler ViewChanged;

		public int DataViewID { get; }
		public abstract IProject Project { get; }
		public Operation Filter { get; protected set; }
		public OrderTerm Order { get; protected set; }
		public int RecordCount => _sortedRecordInfos.Length;
		public IEnumerable<PersonRecordInfo> RecordInfos => _sortedRecordInfos;

		/// <summary>
		/// Loads the records at the selection's positions in view order.
		/// </summary>
		public async Task<IEnumerable<PersonRecord>> GetPersonRecordsAsync(Selection selection)
		{
			var ids = _sortedRecordInfos.Skip(selection.Offset).Take(selection.Count).Select(recordInfo => recordInfo.ID).ToArray();
			var records = (await Project.GetPersonRecordsAsync(ids).ConfigureAwait(false)).ToDictionary(record => record.ID);
			return ids.Where(records.ContainsKey).Select(id => records[id]).ToArray();
		}

		/// <summary>
		/// Keeps the view in the order of the given record IDs, now and after every change.
		/// </summary>
		internal void KeepRecordIDOrder(IEnumerable<long> recordIDs)
		{
			_recordIDPositions = new Dictionary<long, int>();
			foreach (var recordID in recordIDs)
			{
				if (!_recordIDPositions.ContainsKey(recordID))
				{
					_recordIDPositions[recordID] = _recordIDPositions.Count;
				}
			}
			ModifyRecordIDs(null, null, null);
		}

		/// <summary>
		/// Updates the view and raises ViewChanged. Added and modified records are given with their index in the
		/// updated view; removed IDs that the view lacks are ignored. Any argument may be null.
		/// </summary>
		internal void ModifyRecordIDs(IDictionary<PersonRecordInfo, int> addedRecordInfos, IDictionary<PersonRecordInfo, int> modifiedRecordInfos, long[] removedRecordIDs)
		{
			lock (_recordInfosLock)
			{
				var sortedRecordInfos = _sortedRecordInfos;
				if (sortedRecordInfos == null)
				{
					return;
				}

				var placed = (addedRecordInfos ?? Enumerable.Empty<KeyValuePair<PersonRecordInfo, int>>())
					.Concat(modifiedRecordInfos ?? Enumerable.Empty<KeyValuePair<PersonRecordInfo, int>>())
					.OrderBy(kv => kv.Value)
					.ToArray();
				var droppedIDs = new HashSet<long>(placed.Select(kv => kv.Key.ID).Concat(removedRecordIDs ?? new long[0]));
				var recordInfos = sortedRecordInfos.Where(recordInfo => !droppedIDs.Contains(recordInfo.ID)).ToList();
				foreach (var kv in placed)
				{
					recordInfos.Insert(Math.Min(kv.Value, recordInfos.Count), kv.Key);
				}
				_sortedRecordInfos = _recordIDPositions == null ? recordInfos.ToArray() :
					recordInfos.OrderBy(recordInfo => _recordIDPositions.TryGetValue(recordInfo.ID, out var position) ? position : int.MaxValue).ToArray();
			}

			ViewChanged?.Invoke(this);
		}

		public abstract void Dispose();
	}
}
