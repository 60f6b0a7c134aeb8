/*
 * Binds a data view to its concrete project. Disposing it unregisters the view from that project
 * and releases its references to the project, filter, order and sorted records.
 */
using System.Collections.Generic;
using System.Linq;
using BadgeMaker.Configuration;
using Data;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Data.FileStores;
using Newtonsoft.Json.Linq;

namespace BadgeMaker
{
    class ProjectDataView : ProjectDataViewBase
    {
        private Project _project;

        public override IProject Project => _project;

        public ProjectDataView(Project project, int dataViewID, Operation filter, OrderTerm order, IEnumerable<PersonRecordInfo> sortedRecordInfos) 
            : base(dataViewID, filter, order, sortedRecordInfos)
        {
            _project = project;
        }
        public override void Dispose()
        {
            // Repeated Dispose calls return early, so the project unregisters the view only once.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            // Unregister this data view from the project.
            _project.UnregisterDataView(this);
            // References are cleared only after unregistering, since unregistering still needs the
            // project.
            _project = null;
            Filter = null;
            Order = null;
            _sortedRecordInfos = null;
        }
    }
}
