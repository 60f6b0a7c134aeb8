/*
 * Captures a record's field values and fingerprints of its biometric images, which compare equal
 * by content rather than by reference.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using BadgeMaker.Configuration;
using BadgeMakerShared.Util;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Logging;

namespace BadgeMaker.StatusCheck
{
    internal class StatusCheckComparisonData
    {
        public long RecordID { get; }
        public IReadOnlyDictionary<string, string> Data { get; }
        public BiometricImageComparisonData PassportPhoto { get; }
        public BiometricImageComparisonData Signature { get; }

        public StatusCheckComparisonData(long recordID, IDictionary<string, string> data, BiometricImageComparisonData passportPhoto, BiometricImageComparisonData signature)
        {
            RecordID = recordID;
            // Copies the pairs so later changes to the caller's dictionary do not alter this
            // object; a null dictionary throws ArgumentNullException.
            Data = data.ToDictionary(kv => kv.Key, kv => kv.Value);
            PassportPhoto = passportPhoto;
            Signature = signature;
        }

        public override bool Equals(object obj)
        {

            // Equality needs the same record ID and the same key/value pairs in any order: equal
            // counts, plus every key found with an equal value. Object.Equals treats two null
            // images as equal.
            return obj is StatusCheckComparisonData other &&
                RecordID == other.RecordID &&
                Data.Count == other.Data.Count &&
                Data.All(kv => other.Data.TryGetValue(kv.Key, out string value) && kv.Value == value) &&
                Object.Equals(PassportPhoto, other.PassportPhoto) &&
                Object.Equals(Signature, other.Signature);
        }
    }

    internal class BiometricImageComparisonData
    {
        public byte[] Hash { get; }
        public DateTime? LastModifiedDate { get; }

        public BiometricImageComparisonData(byte[] hash, DateTime? lastModifiedDate = null)
        {
            Hash = hash;
            LastModifiedDate = lastModifiedDate;
        }

        public override bool Equals(object obj)
        {
            if (obj is BiometricImageComparisonData other)
            {
                // Compares the hash bytes one by one, plus the date; SequenceEqual throws when
                // either Hash is null.
                return Hash.SequenceEqual(other.Hash) && LastModifiedDate == other.LastModifiedDate;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Combines the same two parts that Equals compares.
            return HashUtil.CreateHashCode(HashUtil.CreateHashCode(Hash), LastModifiedDate);
        }
    }
}
