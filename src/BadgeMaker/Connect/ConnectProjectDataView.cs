/*
 * Presents a ConnectProject's records, taken from a data index view and filtered and ordered, and
 * on disposal unregisters itself from that project and drops its references.
 */
using Data.DataStores.Querying;

namespace BadgeMaker.Connect
{
    internal class ConnectProjectDataView : ProjectDataViewBase
    {
        private ConnectProject _project;
        public override IProject Project => _project;

        public ConnectProjectDataView(ConnectProject project, int dataViewID, Operation filter, OrderTerm order, DataIndexView dataIndexView) :
            base(dataViewID, filter, order, dataIndexView.RecordInfos)
        {
            _project = project;
        }

        public override void Dispose()
        {
            // Repeated Dispose calls return here, so unregistering happens once and the nulled
            // _project is never dereferenced.
            if (_isDisposed)
            {
                return;
            }
            _isDisposed = true;
            _project.UnregisterDataView(this);

            _project = null;
            Filter = null;
            Order = null;
            _sortedRecordInfos = null;
        }
    }
}
