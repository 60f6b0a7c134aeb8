/*
 * Represents one digital ID job: a fixed identity (job ID, job type, document, record and status
 * check issuance mode) plus settable working data such as record data, design, image streams and
 * the generated package. New jobs come from the create, update and revoke factories, each with a
 * fresh job ID. FromJobInfo rebuilds a job and keeps its ID. Status changes go through SetStatus,
 * which takes a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Design.Rendering.Errors;

namespace BadgeMaker.DigitalIDs {

    internal class DigitalIdJob {

        public static DigitalIdJob MakeRevokeJob(long recordID, Guid documentID, DigitalIdType documentType) {
            // Revoke jobs take no issuance mode from the caller and always use UpdateExisting.
            return new DigitalIdJob(Guid.NewGuid(), DigitalIdJobType.RevokeDigitalID, recordID, documentID, documentType,
                statusCheckIssuance: Configuration.StatusCheckIssuance.UpdateExisting);
        }

        public static DigitalIdJob MakeUpdateJob(long recordID, Guid documentID, DigitalIdType documentType, Configuration.StatusCheckIssuance statusCheckIssuance) {
            return new DigitalIdJob(Guid.NewGuid(), DigitalIdJobType.UpdateDigitalID, recordID, documentID, documentType, statusCheckIssuance: statusCheckIssuance);
        }

        public static DigitalIdJob MakeCreateJob(long recordID, Guid documentID, DigitalIdType documentType, Configuration.StatusCheckIssuance statusCheckIssuance) {
            return new DigitalIdJob(Guid.NewGuid(), DigitalIdJobType.CreateDigitalID, recordID, documentID, documentType, statusCheckIssuance: statusCheckIssuance);
        }

        /// <summary>
        /// Only the identity fields are copied. The stored status, email address and render error
        /// are dropped, so Status starts at the enum's default and EmailAddress and RenderError
        /// stay null until set.
        /// </summary>
        public static DigitalIdJob FromJobInfo(DigitalIdJobInfo jobInfo) {
            return new DigitalIdJob(jobInfo.JobID, jobInfo.JobType, jobInfo.RecordID, jobInfo.DocumentID, jobInfo.DocumentType, statusCheckIssuance: jobInfo.StatusCheckIssuance);
        }

        public Guid JobID { get; }
        public DigitalIdJobType Type { get; }
        public DigitalIdType DocumentType { get; }
        public Guid DocumentID { get; }
        public long RecordID { get; }
        public Configuration.StatusCheckIssuance StatusCheckIssuance { get; }
        public DigitalIdJobStatus Status { get; private set; }
        public string EmailAddress { get; set; }
        public Dictionary<string, object> RecordData { get; set; }
        public Dictionary<DataBindingSource, string> SpecialData { get; set; }
        public CardDesignInfo CardDesignInfo { get; set; }
        public Stream PassportPhoto { get; set; }
        public Stream Signature { get; set; }
        public Stream DigitalIDPackage { get; set; }
        public RenderError RenderError { get; set; }
        /// <summary>
        /// Guards only Status; the settable data properties are not covered by it.
        /// </summary>
        private object _statusLock = new object();

        private DigitalIdJob(Guid jobID, DigitalIdJobType type, long recordID, Guid documentID, DigitalIdType documentType,
                Configuration.StatusCheckIssuance statusCheckIssuance = Configuration.StatusCheckIssuance.UpdateExisting) {
            JobID = jobID;
            Type = type;
            DocumentType = documentType;
            DocumentID = documentID;
            RecordID = recordID;
            StatusCheckIssuance = statusCheckIssuance;
        }

        /// <summary>
        /// Works as compare-and-set: SetStatus(X, A, B) while Status is C returns false and keeps
        /// C. With no expected statuses the change is unconditional and returns true.
        /// </summary>
        public bool SetStatus(DigitalIdJobStatus status, params DigitalIdJobStatus[] expectedStatuses) {
            lock (_statusLock) {
                if (expectedStatuses.Any() && !expectedStatuses.Contains(Status)) {
                    return false;
                }
                Status = status;
                return true;
            }
        }
    }

}
