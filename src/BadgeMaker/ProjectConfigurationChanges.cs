/*
 * Holds the kind of a configuration change together with a map of column renames, both settable
 * only by the constructor.
 */
using System.Collections.Generic;

using BadgeMaker.Configuration;

namespace BadgeMaker
{
    public class ProjectConfigurationChanges
    {
        public ConfigurationChangeType ChangeType { get; private set; }
        public Dictionary<string, string> RenamedColumns { get; private set; }

        public ProjectConfigurationChanges(
            ConfigurationChangeType changeType,
            Dictionary<string, string> renamedColumns)
        {
            ChangeType = changeType;
            // A null map becomes an empty dictionary, so RenamedColumns is never null.
            RenamedColumns = renamedColumns ?? new Dictionary<string, string>();
        }
    }
}
