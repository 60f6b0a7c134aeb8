/*
 * Holds an in-memory index of person records for filtering and paging. A DataIndexRecordDefinition
 * maps each column ID and each distinct filter rule to a slot number. Every DataIndexRecord built
 * from it sizes its two arrays by those counts and reads and writes through it, so records and
 * their definition must stay paired. MatchesFilter walks And/Or trees down to leaf rules whose
 * results were stored earlier. DataIndexView keeps a sorted array of record infos and turns a
 * selection into a page of IDs for DataIndex.LoadRecords.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BadgeMaker.Configuration;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Logging;

namespace BadgeMaker.Connect
{
    /// <summary>
    /// Groups the ID-to-record lookup and the sorted record infos with the definition those records
    /// were built from.
    /// </summary>
    internal class SortedDataIndexResult
    {
        public Dictionary<long, DataIndexRecord> DataIndexRecordLookup { get; private set; }
        public PersonRecordInfo[] SortedRecordInfos { get; private set; }
        public DataIndexRecordDefinition RecordDefinition { get; private set; }

        public SortedDataIndexResult(Dictionary<long, DataIndexRecord> dataIndexRecordLookup, PersonRecordInfo[] sortedRecordInfos, DataIndexRecordDefinition recordDefinition)
        {
            DataIndexRecordLookup = dataIndexRecordLookup;
            SortedRecordInfos = sortedRecordInfos;
            RecordDefinition = recordDefinition;
        }
    }

    internal class DataIndexRecord
    {
        readonly DataIndexRecordDefinition _recordDefinition;
        /// <summary>
        /// Column values sit at the definition's column index, and unset slots stay null.
        /// </summary>
        readonly object[] _requiredColumnsData;

        /// <summary>
        /// Holds one precomputed match result per distinct filter rule, and unset slots stay false.
        /// </summary>
        readonly bool[] _filterMatchData;

        public DataIndexRecord(DataIndexRecordDefinition recordDefinition)
        {
            _recordDefinition = recordDefinition;
            _requiredColumnsData = new object[recordDefinition.ColumnsCount];
            _filterMatchData = new bool[recordDefinition.FilterMatchColumnsCount];
        }

        /// <summary>
        /// Combines stored leaf results recursively: And needs every child to be true, Or needs
        /// any. An empty And gives true and an empty Or gives false, by All/Any rules. An operand
        /// that is not an Operation makes Cast throw, and a leaf the definition never registered
        /// throws KeyNotFoundException. Example: And(A, Or(B, C)) with A true, B false and C true
        /// gives true.
        /// </summary>
        public bool MatchesFilter(Operation filter)
        {
            if (filter.Operator == Operator.And)
            {
                return filter.Operands.Cast<Operation>().All((childFilter) => MatchesFilter(childFilter));
            }
            else if (filter.Operator == Operator.Or)
            {
                return filter.Operands.Cast<Operation>().Any((childFilter) => MatchesFilter(childFilter));
            }
            else
            {
                return this[filter];
            }
        }

        public object this[ColumnConfiguration column]
        {
            get => _requiredColumnsData[_recordDefinition.GetColumnIndex(column)];
            set => _requiredColumnsData[_recordDefinition.GetColumnIndex(column)] = value;
        }

        public bool this[Operation filterRule]
        {
            get => _filterMatchData[_recordDefinition.GetFilterMatchColumnIndex(filterRule)];
            set => _filterMatchData[_recordDefinition.GetFilterMatchColumnIndex(filterRule)] = value;
        }
    }

    internal class DataIndexRecordDefinition
    {
        Dictionary<long, int> _columnIndexLookup;
        Dictionary<Operation, int> _filterMatchColumnLookup;

        public IEnumerable<ColumnConfiguration> Columns { get; private set; }

        public int ColumnsCount => _columnIndexLookup.Count;
        public int FilterMatchColumnsCount => _filterMatchColumnLookup.Count;

        /// <summary>
        /// Slots follow enumeration order, so columns with IDs 7 and 3 get indexes 0 and 1. Filter
        /// rules pass through Distinct using Operation's own equality, so equal rules share one
        /// slot.
        /// </summary>
        public DataIndexRecordDefinition(IEnumerable<ColumnConfiguration> columns, IEnumerable<Operation> filterRules)
        {
            Columns = columns.ToArray();
            _columnIndexLookup = new Dictionary<long, int>();
            _filterMatchColumnLookup = new Dictionary<Operation, int>();

            int i = 0;
            foreach (ColumnConfiguration column in columns)
            {
                _columnIndexLookup[column.ID] = i++;
            }

            i = 0;
            foreach (Operation filterRule in filterRules.Distinct())
            {
                _filterMatchColumnLookup[filterRule] = i++;
            }
        }

        public int GetColumnIndex(ColumnConfiguration column)
        {
            return _columnIndexLookup[column.ID];
        }

        public int GetFilterMatchColumnIndex(Operation filterRule)
        {
            return _filterMatchColumnLookup[filterRule];
        }
    }

    /// <summary>
    /// Holds the result of one filter and sort. Record infos are copied into an array when the view
    /// is built, and a null sequence gives an empty view.
    /// </summary>
    internal class DataIndexView
    {
        PersonRecordInfo[] _sortedRecordInfos;
        DataIndex _dataIndex;
        int _actuallySortedCount;

        public Operation Filter { get; private set; }
        public OrderTerm SortOrder { get; private set; }

        public int RecordCount => _sortedRecordInfos.Length;

        public IEnumerable<PersonRecordInfo> RecordInfos => _sortedRecordInfos;

        public DataIndexView(DataIndex dataIndex, Operation filter, OrderTerm sortOrder, IEnumerable<PersonRecordInfo> sortedRecordInfos, int actuallySortedCount)
        {
            _dataIndex = dataIndex;
            Filter = filter;
            SortOrder = sortOrder;
            _sortedRecordInfos = sortedRecordInfos != null ? sortedRecordInfos.ToArray() : new PersonRecordInfo[0];
            _actuallySortedCount = actuallySortedCount;
        }

        /// <summary>
        /// Pages by position in the sorted array: Offset 20 and Count 10 over 25 infos yield the
        /// IDs at positions 20 to 24, and an offset past the end yields none.
        /// </summary>
        public IEnumerable<PersonRecord> LoadRecords(Selection selection)
        {
            var ids = _sortedRecordInfos.Skip(selection.Offset).Take(selection.Count).Select(recordInfo => recordInfo.ID).ToArray();

            return _dataIndex.LoadRecords(ids);
        }

        /// <summary>
        /// Searches linearly and returns the first position holding the ID, or -1 when the view
        /// does not contain it.
        /// </summary>
        public int IndexOf(long recordID)
        {
            for (int i = 0; i < _sortedRecordInfos.Length; i++)
            {
                if (_sortedRecordInfos[i].ID == recordID)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
