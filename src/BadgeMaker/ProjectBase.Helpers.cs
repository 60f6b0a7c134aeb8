/*
 * Supplies shared query, insert, conversion and error-mapping helpers for the project base. Record
 * ID sets are sorted and collapsed into continuous ranges, then turned into IN lists and BETWEEN
 * filters, with each filter kept to about 1000 operands. Large inserts are split into batches that
 * stay under 999 parameters. Data store and file store exceptions are mapped onto project error
 * codes, and a background loop runs an action repeatedly until it is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common.Extensions;
using BadgeMaker.Configuration;
using BadgeMaker.DigitalIDs;
using BadgeMaker.StatusCheck;
using Data;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Data.FileStores;
using Newtonsoft.Json.Linq;
using IQueryable = Data.DataStores.IQueryable;

namespace BadgeMaker
{
    public abstract partial class ProjectBase : IProject, IDisposable
    {
        /// <summary>
        /// Raises the column's stored next increment number to at least value + 1 and never lowers
        /// it. For example, with 10 stored, value 5 gives Max(10, 6) = 10, and value 12 gives 13.
        /// </summary>
        protected void UpdateAutoIncrementValue(ColumnConfiguration column, long value, IDataStoreTransaction transaction = null)
        {
            // Update the column's next value.
            IQueryable queryable = (IQueryable) transaction ?? _localDataStore;

            queryable.UpdateData(new UpdateDataCommand(
                DB.DataColumn_Table,
                new Dictionary<string, object>
                {
                    {
                        DB.DataColumn_Table.NextIncrementNumber_Column,
                        Operation.Max(new Identifier(DB.DataColumn_Table.NextIncrementNumber_Column), value + 1)
                    }
                },
                Operation.Equal(new Identifier(DB.DataColumn_Table.Id_Column), column.ID)
            ));
        }

        protected static Operation[] CreateIDFilters(IEnumerable<long> recordIDs, ColumnDefinition idColumn)
        {
            // Qualifies the column with its table name and delegates to the Identifier overload.
            return CreateIDFilters(recordIDs, new Identifier(idColumn.TableName, idColumn.ColumnName));
        }
        protected static Operation[] CreateIDFilters(IEnumerable<long> recordIDs, ColumnConfiguration idColumn)
        {
            // Same as the definition overload, but takes the table name from the column's table
            // configuration.
            return CreateIDFilters(recordIDs, new Identifier(idColumn.Table.TableName, idColumn.ColumnName));
        }
        /// <summary>
        /// Builds the filters from record IDs. For example, IDs {1,2,3,7,9} give the ranges (1,3),
        /// (7,7) and (9,9). That yields In(7,9) and Between(1,3). The IN list has 998 free slots,
        /// so Between is absorbed into Or(In(7,9), Between(1,3)), and a single filter is returned.
        /// </summary>
        public static Operation[] CreateIDFilters(IEnumerable<long> recordIDs, Identifier idColumnIdentifier)
        {
            int maxOperands = 1000;
            // Ranges come back sorted ascending with inclusive bounds, so single IDs and spans can
            // be split apart below.
            var idRanges = GetContinuousRanges(recordIDs).ToArray();

            // Special case when there are no record IDs.
            if (idRanges.Length == 0)
            {
                // Create a filter that will never match anything.
                return new[] { new Operation(Operator.Equal, 0, 1) };
            }

            // Spans of two or more consecutive IDs become inclusive BETWEEN filters.
            Operation[] rangeFilters = idRanges
                .Where(x => x.Item2 > x.Item1)
                .Select(range => new Operation(Operator.Between, idColumnIdentifier, range.Item1, range.Item2))
                .ToArray();
            // Lone IDs are gathered into IN lists of at most maxOperands each. For example, 2500
            // lone IDs give lists of 1000, 1000 and 500.
            Operation[] inOrEqualFilters = idRanges
                .Where(x => x.Item1 == x.Item2)
                .Select(x => x.Item1)
                .GetBatches(maxOperands).Select(ids => new Operation(Operator.In, idColumnIdentifier)
                    .AddOperands(ids))
                .ToArray();

            // If there is a partially-full InList filter, pull as many range filters into it as there is room for.
            if (rangeFilters.Length > 0 && inOrEqualFilters.Length > 0)
            {
                var lastFilter = inOrEqualFilters.Last();
                // This is the free room in the last IN list. With 500 IDs in it, up to 500 range
                // filters are moved in.
                int operandsToImport = maxOperands - lastFilter.Operands.Count;
                if (operandsToImport > 0)
                {
                    // The IN list is prepended as the first operand of the new Or, followed by the
                    // imported BETWEEN filters.
                    inOrEqualFilters[inOrEqualFilters.Length - 1] = new Operation(Operator.Or, rangeFilters.Take(operandsToImport).Prepend(lastFilter));
                    rangeFilters = rangeFilters.Skip(operandsToImport).ToArray();
                }
            }

            // Leftover ranges are grouped into Or operations of up to 500 filters, half the limit,
            // matching the two bounds each BETWEEN carries. A group of one is used directly
            // without an Or wrapper.
            return inOrEqualFilters.Concat(
                    rangeFilters.GetBatches(maxOperands / 2)
                        .Select(subFilters => subFilters.ToArray())
                        .Select(subFilters => subFilters.Length == 1 ? subFilters[0] : new Operation(Operator.Or, subFilters))
                ).ToArray();
        }
        /// <summary>
        /// Builds a single equality filter on the table-qualified ID column.
        /// </summary>
        protected static Operation CreateIDFilter(long recordID, ColumnDefinition idColumn)
        {
            return new Operation(Operator.Equal, new Identifier(idColumn.TableName, idColumn.ColumnName), recordID);
        }
        protected static Operation CreateIDFilter(long recordID, ColumnConfiguration idColumn)
        {
            return new Operation(Operator.Equal, new Identifier(idColumn.Table.TableName, idColumn.ColumnName), recordID);
        }

        /// <summary>
        /// Lazily sorts the values and collapses consecutive runs into (start, end) tuples. For
        /// example, {4,1,2,3,9} gives (1,3) and (9,9). A repeated value is not rangeEnd + 1, so
        /// {5,5} gives (5,5) twice.
        /// </summary>
        private static IEnumerable<Tuple<long, long>> GetContinuousRanges(IEnumerable<long> values)
        {
            using (var enumerator = values.OrderBy(value => value).GetEnumerator())
            {
                // Empty input yields no ranges at all.
                if (!enumerator.MoveNext()) yield break;

                long rangeStart = enumerator.Current;
                long rangeEnd = rangeStart;
                while (enumerator.MoveNext())
                {
                    long value = enumerator.Current;
                    // If the next value is not in the current continuous range, yield it and start a new range.
                    if (value != rangeEnd + 1)
                    {
                        yield return Tuple.Create(rangeStart, rangeEnd);
                        rangeStart = value;
                    }

                    // The end always moves to the current value, so a freshly started range has
                    // start equal to end.
                    rangeEnd = value;
                }

                // The last open range is only emitted after the loop runs out of values.
                yield return Tuple.Create(rangeStart, rangeEnd);
            }
        }

        /// <summary>
        /// Groups three mappings under read-only properties. The dictionaries are stored exactly as
        /// passed in and stay mutable.
        /// </summary>
        private class StatusCheckAffectingChanges
        {
            public IDictionary<long, long?> OldRecordStatusCheckTemplateMapping { get; }
            public IDictionary<long, HashSet<long>> ColumnSettingsChangeAffectedRecordIDs { get; }
            public IDictionary<BiometricImageType, HashSet<long>> BiometricImageSettingsChangeAffectedRecordIDs { get; }

            public StatusCheckAffectingChanges(
                IDictionary<long, long?> oldRecordStatusCheckTemplateMapping, 
                IDictionary<long, HashSet<long>> columnSettingsChangeAffectedRecordIDs, 
                IDictionary<BiometricImageType, HashSet<long>> biometricImageSettingsChangeAffectedRecordIDs)
            {
                OldRecordStatusCheckTemplateMapping = oldRecordStatusCheckTemplateMapping;
                ColumnSettingsChangeAffectedRecordIDs = columnSettingsChangeAffectedRecordIDs;
                BiometricImageSettingsChangeAffectedRecordIDs = biometricImageSettingsChangeAffectedRecordIDs;
            }
        }

        /// <summary>
        /// Returns the summed result of the per-batch inserts. For example, 10 columns and 150 rows
        /// make 1500 parameters, so batchSize is 99 and batches of 99 and 51 rows are inserted. The
        /// strict &lt; check means exactly 999 parameters is also split.
        /// </summary>
        private static long InsertData(IDataStoreTransaction transaction, InsertDataCommand insertDataCommand)
        {
            // Keep below the maximum number of parameters before SQL will throw an error.
            int maxParameters = 999;

            int columnCount = insertDataCommand.ColumnNames.Length;
            // Count enumerates the rows once, and each batch's Skip/Take enumerates them again.
            int rowCount = insertDataCommand.ValueExpressionRows.Count();

            // Insert directly if number of columns and rows does not exceed max parameters.
            if (columnCount * rowCount < maxParameters)
            {
                return transaction.InsertData(insertDataCommand);
            }

            // Divide up into multiple insert commands executed iteratively.
            long rowsInserted = 0;
            int batchSize = maxParameters / columnCount;
            for (int i = 0; i < rowCount; i += batchSize)
            {
                // Each batch keeps the original table, column list and failure clause.
                var batchCommand = new InsertDataCommand(
                    insertDataCommand.TableName,
                    insertDataCommand.ColumnNames,
                    insertDataCommand.ValueExpressionRows.Skip(i).Take(batchSize),
                    insertDataCommand.FailureClause
                );

                rowsInserted += transaction.InsertData(batchCommand);
            }

            return rowsInserted;
        }

        /// <summary>
        /// Reverses the order of two-character pairs, so "A1B2C3" becomes "C3B2A1". The input needs
        /// an even length, because an odd length gives Substring a negative start and it throws.
        /// </summary>
        protected static string InvertCardSerialNumber(string cardSerialNumber)
        {
            string output = "";
            for (int i = 0; i < cardSerialNumber.Length; i += 2)
            {
                output += cardSerialNumber.Substring(cardSerialNumber.Length - i - 2, 2);
            }

            return output;
        }
        /// <summary>
        /// Null or empty input returns an empty array. Only spaces are stripped, and an odd length
        /// is left-padded with '0', so "ABC" becomes {0x0A, 0xBC]. Non-hex characters make
        /// Convert.ToByte throw.
        /// </summary>
        protected static byte[] ParseHexString(string hexString)
        {
            if (string.IsNullOrEmpty(hexString))
            {
                return new byte[0];
            }

            hexString = hexString.Replace(" ", "");

            if (hexString.Length % 2 != 0)
            {
                hexString = "0" + hexString;
            }

            return Enumerable.Range(0, hexString.Length / 2)
                .Select(index => Convert.ToByte(hexString.Substring(index * 2, 2), 16))
                .ToArray();
        }
        /// <summary>
        /// Data store and file store errors go through their own mappings, whose fallback is
        /// Unknown, so defaultError does not apply to them.
        /// </summary>
        protected static ProjectError GetProjectError(Exception exception, ProjectError defaultError = ProjectError.Unknown)
        {
            if (exception is DataStoreException dataStoreException)
            {
                return GetProjectError(dataStoreException.Error);
            }
            else if (exception is FileStoreException fileStoreException)
            {
                return GetProjectError(fileStoreException.Error);
            }
            else if (exception is ProjectException projectException)
            {
                return projectException.Error;
            }
            else if (exception is AggregateException aggregateException)
            {
                // Only the first inner exception is inspected, and defaultError is passed along.
                // An aggregate with no inner exceptions makes First throw.
                return GetProjectError(aggregateException.InnerExceptions.First(), defaultError);
            }
            else
            {
                return defaultError;
            }
        }
        /// <summary>
        /// Groups data store errors into connection, query and constraint failures. Anything
        /// unlisted maps to Unknown.
        /// </summary>
        private static ProjectError GetProjectError(DataStoreError dataStoreError)
        {
            switch (dataStoreError)
            {
                case DataStoreError.AccessDenied:
                case DataStoreError.AlreadyConnectedToDataStore:
                case DataStoreError.DatabaseDoesNotExist:
                case DataStoreError.LoginFailed:
                case DataStoreError.NotConnectedToDataStore:
                case DataStoreError.DatabaseFileCorrupt:
                case DataStoreError.DatabaseFileNotRecognized:
                case DataStoreError.IOError:
                    return ProjectError.DatabaseConnectionError;

                case DataStoreError.DatabaseTimeout:
                case DataStoreError.FailureToRetrieveSchema:
                case DataStoreError.NameNotProvided:
                case DataStoreError.NameTooLong:
                case DataStoreError.OtherError:
                    return ProjectError.DatabaseQueryError;


                case DataStoreError.NotNullConstraintViolation:
                case DataStoreError.UniqueConstraintViolation:
                case DataStoreError.PrimaryKeyConstraintViolation:
                case DataStoreError.CheckConstraintViolation:
                case DataStoreError.ForeignKeyConstraintViolation:
                    return ProjectError.ColumnConstraintViolation;

                default:
                    return ProjectError.Unknown;
            }
        }
        /// <summary>
        /// Groups file store errors into unavailable folder, invalid name and read-only source.
        /// Anything else maps to Unknown.
        /// </summary>
        private static ProjectError GetProjectError(FileStoreError fileStoreError)
        {
            switch (fileStoreError)
            {
                case FileStoreError.ItemNotFound:
                case FileStoreError.FileStoreMountNotFound:
                    return ProjectError.ProjectFolderUnavailable;

                case FileStoreError.DeviceIsNotReady:
                case FileStoreError.FileNameTooLong:
                case FileStoreError.InvaildAliasPath:
                    return ProjectError.InvalidFilename;

                case FileStoreError.FileStoreIsReadOnly:
                    return ProjectError.ImageSourceReadOnly;

                default:
                    return ProjectError.Unknown;
            }
        }

        /// <summary>
        /// Runs the action on the thread pool and waits the interval after each run, so the period
        /// is the action's duration plus the interval. Cancelling during the delay makes Task.Delay
        /// throw, which ends the returned task as cancelled. An exception from the action faults
        /// the task and stops the loop.
        /// </summary>
        private static Task ExecutePeriodicallyAsync(Action<System.Threading.CancellationToken> action, TimeSpan interval, System.Threading.CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    action(cancellationToken);

                    // Checking again here avoids waiting a full interval after cancellation is
                    // requested during the action.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    await Task.Delay(interval, cancellationToken);
                }
            });
        }
    }
}
