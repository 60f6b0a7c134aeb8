/*
 * Gives local access to external databases, installed ODBC drivers and data sources, and the file
 * system, with each method running its work on a thread-pool task. Each database call builds a
 * fresh data store from the configuration through CreateDataStore. On failure it logs through the
 * tagged logger and rethrows, so the returned task faults. File system calls instead log and
 * return an empty array, so an empty result can mean either that nothing was found or that the
 * call failed. ODBC data source names come from native calls in Odbc32, and driver names come from
 * the registry.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using BadgeMaker.Native;
using Data.DataStores;
using Data.DataStores.Implementations;
using Data.DataStores.Querying;
using Data.DataStores.Schema;
using Logging;
using Microsoft.Win32;

namespace BadgeMaker.Connect
{
    /// <summary>
    /// Holds the name and byte length of one listed file; the name comes from FileInfo.Name and
    /// excludes the folder path.
    /// </summary>
    public class FileInformation
    {
        public string FileName { get; private set; }
        public long FileSize { get; private set; }

        public FileInformation(string fileName, long fileSize)
        {
            this.FileName = fileName;
            this.FileSize = fileSize;
        }
    }

    public class LocalConnectEnvironment : IConnectEnvironment
    {
        ILogger _logger;

        public Task TestDatabaseConnectionAsync(DataSourceConfiguration dataSourceConfiguration)
        {
            _logger.Info("Testing external {0} database connection.", dataSourceConfiguration.DatabaseType);
            return Task.Run(() =>
            {
                try
                {
                    var dataStore = CreateDataStore(dataSourceConfiguration, _logger);

                    // Returns nothing; success only means that TestConnection did not throw.
                    dataStore.TestConnection();
                }
                catch (Exception ex)
                {
                    _logger.Warning(string.Format("Failed to connect to external {0} database connection:", dataSourceConfiguration.DatabaseType), ex);
                    // A bare throw keeps the original stack trace and faults the task, so awaiting
                    // callers see the data store's own exception.
                    throw;
                }
            });
        }

        public Task<IEnumerable<TableInfo>> GetTablesAsync(DataSourceConfiguration dataSourceConfiguration)
        {
            _logger.Info("Getting tables from external {0} database.", dataSourceConfiguration.DatabaseType);
            return Task.Run<IEnumerable<TableInfo>>(() =>
            {
                try
                {
                    var dataStore = CreateDataStore(dataSourceConfiguration, _logger);

                    return dataStore.GetTables();
                }
                catch (Exception ex)
                {
                    _logger.Warning(string.Format("Failed to get tables from external {0} database:", dataSourceConfiguration.DatabaseType), ex);
                    throw;
                }
            });
        }

        public Task<TableSchema> GetTableSchemaAsync(DataSourceConfiguration dataSourceConfiguration, Identifier tableName)
        {
            _logger.Info("Getting table schema for {0} from external {1} database.", tableName, dataSourceConfiguration.DatabaseType);
            return Task.Run(() =>
            {
                try
                {
                    var dataStore = CreateDataStore(dataSourceConfiguration, _logger);

                    return dataStore.GetTableSchema(tableName);
                }
                catch (Exception ex)
                {
                    _logger.Warning(string.Format("Failed to get table schema for {0} from external {1} database:", tableName, dataSourceConfiguration.DatabaseType), ex);
                    throw;
                }
            });
        }

        public Task<IEnumerable<string>> GetODBCDriverNamesAsync()
        {
            _logger.Info("Getting ODBC driver names.");
            // Registry errors are not caught here, unlike in the other methods, so they fault the
            // returned task.
            return Task.Run<IEnumerable<string>>(() =>
            {
                var results = new List<string>();
                // Both registry views are read so that 32-bit and 64-bit drivers are listed
                // whatever the process bitness.
                var views = new[] { RegistryView.Registry32, RegistryView.Registry64 };

                foreach (var view in views)
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    {
                        using (var hkOdbcDriver = hklm.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers"))
                        {
                            // A view that lacks the drivers key is skipped rather than treated as
                            // an error.
                            if (hkOdbcDriver != null)
                            {
                                foreach (var drivername in hkOdbcDriver.GetValueNames())
                                {
                                    // Only value names whose data reads as the string Installed
                                    // are kept.
                                    if (hkOdbcDriver.GetValue(drivername).ToString() == @"Installed")
                                    {
                                        results.Add(drivername);
                                    }
                                }
                            }
                        }
                    }
                }

                // A driver registered in both views would otherwise appear twice.
                return results.Distinct();
            });
        }

        public Task<IEnumerable<string>> GetODBCDataSourceNamesAsync()
        {
            _logger.Info("Getting ODBC data source names.");
            return Task.Run<IEnumerable<string>>(() =>
            {
                var hEnv = IntPtr.Zero;
                var results = new List<string>();

                try
                {
                    // Allocates the ODBC environment handle that SQLDataSources enumerates
                    // against.
                    Odbc32.SQLAllocEnv(out hEnv);

                    // These are 1024-character buffers, and each capacity is passed as the buffer
                    // length, cast to short.
                    var sDsn = new StringBuilder(1024);
                    var sDescription = new StringBuilder(1024);

                    Odbc32.Result sResult;

                    short nDsn = 0;
                    short nDescription = 0;

                    do
                    {
                        // SQL_FETCH_NEXT returns one DSN per call, and the loop ends at the first
                        // result other than SQL_SUCCESS, which includes reaching the end of the
                        // list.
                        sResult = Odbc32.SQLDataSources(hEnv, Odbc32.Direction.SQL_FETCH_NEXT, sDsn, (short)sDsn.Capacity, ref nDsn, sDescription, (short)sDescription.Capacity, ref nDescription);

                        if (sResult == Odbc32.Result.SQL_SUCCESS)
                        {
                            results.Add(sDsn.ToString());
                        }
                    } while (sResult == Odbc32.Result.SQL_SUCCESS);
                }
                catch (Exception ex)
                {
                    // Failures are only logged, so the names gathered up to that point are still
                    // returned.
                    _logger.Warning("Failure while getting ODBC data source names:", ex);
                }
                finally
                {
                    // The environment handle is released even when enumeration threw.
                    Odbc32.SQLFreeEnv(hEnv);
                }

                return results.ToArray();
            });
        }

        public Task<IEnumerable<string>> GetFileSystemRoots()
        {
            return Task.Run<IEnumerable<string>>(() =>
            {
                try
                {
                    return Directory.GetLogicalDrives();
                }
                catch (Exception ex)
                {
                    _logger.Warning("Failed to determine file system roots:", ex);
                    return new string[0];
                }
            });
        }

        public Task<IEnumerable<string>> GetFolders(string folderPath)
        {
            return Task.Run<IEnumerable<string>>(() =>
            {
                try
                {
                    // Yields bare folder names rather than full paths, leaving out hidden and
                    // system folders. A missing or unreadable folder lands in the catch below.
                    return Directory.GetDirectories(folderPath)
                        .Select(path => new DirectoryInfo(path))
                        .Where(info => !info.Attributes.HasFlag(FileAttributes.Hidden) && !info.Attributes.HasFlag(FileAttributes.System))
                        .Select(info => info.Name)
                        .ToArray();
                }
                catch (Exception ex)
                {
                    _logger.Warning("failed to get folders:", ex);
                    return new string[0];
                }
            });
        }

        public Task<IEnumerable<FileInformation>> GetFiles(string folderPath, string searchPattern = null)
        {
            return Task.Run<IEnumerable<FileInformation>>(() =>
            {
                try
                {
                    // A null pattern lists every file through *.*, and hidden and system files are
                    // dropped as they are for folders.
                    return Directory.GetFiles(folderPath, searchPattern ?? "*.*")
                        .Select(path => new FileInfo(path))
                        .Where(info => !info.Attributes.HasFlag(FileAttributes.Hidden) && !info.Attributes.HasFlag(FileAttributes.System))
                        .Select(info => new FileInformation(info.Name, info.Length))
                        .ToArray();
                }
                catch (Exception ex)
                {
                    _logger.Warning("Failed to get files:", ex);
                    return new FileInformation[0];
                }
            });
        }

        public LocalConnectEnvironment(ILogger logger)
        {
            // Every log line written by this class carries the LOCAL_CONNECT_ENV tag.
            _logger = new TaggedLogger("LOCAL_CONNECT_ENV", logger);
        }

        /// <summary>
        /// Picks the data store class from DatabaseType and passes only the configuration fields
        /// that type uses. ODBC takes just the connection string, Oracle also takes Filename, and
        /// only MS Access receives the logger. Any other value throws NotSupportedException naming
        /// the type.
        /// </summary>
        public static IDataStore CreateDataStore(DataSourceConfiguration dataSource, ILogger logger)
        {
            switch (dataSource.DatabaseType)
            {
                case DatabaseType.SQLServer:
                    return new MSSQLServerDataStore(dataSource.Server, dataSource.Port, dataSource.DatabaseName, dataSource.Username, dataSource.Password);

                case DatabaseType.MSAccess:
                    return new MSAccessDataStore(dataSource.Filename, dataSource.DatabaseName, dataSource.Username, dataSource.Password, logger);

                case DatabaseType.MySQL:
                    return new MySQLDataStore(dataSource.Server, dataSource.Port, dataSource.DatabaseName, dataSource.Username, dataSource.Password);

                case DatabaseType.Oracle:
                    return new OracleDataStore(dataSource.Server, dataSource.Port, dataSource.DatabaseName, dataSource.Filename, dataSource.Username, dataSource.Password);

                case DatabaseType.ODBC:
                    return new ODBCDataStore(dataSource.ConnectionString);

                default:
                    throw new NotSupportedException(string.Format("Unknown database type: {0}.", dataSource.DatabaseType));
            }
        }
    }
}
