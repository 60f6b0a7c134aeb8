/*
 * Describes a named card-design key with its cipher type and raw key bytes, compared by value: two
 * keys are equal when name, type and every key byte match. Equals(object) goes through operator==,
 * which settles same references and nulls first.
 */
using System.Collections.ObjectModel;
using System.Linq;
using BadgeMakerShared.Util;

namespace BadgeMaker {
    public class CardDesignEncryptionKey {
        public string Name { get; }
        public CardDesignEncryptionType EncryptionType { get; }
        public ReadOnlyCollection<byte> Key { get; }

        public CardDesignEncryptionKey(string name, CardDesignEncryptionType keyType, byte[] key) {
            Name = name;
            EncryptionType = keyType;
            // The bytes are copied, so later changes to the caller's array don't reach this key; a
            // null array gives an empty key.
            Key = new ReadOnlyCollection<byte>(key?.ToArray() ?? new byte[0]);
        }

        public override bool Equals(object obj) {
            return this == obj as CardDesignEncryptionKey;
        }

        public override int GetHashCode() {
            return HashUtil.CreateHashCode(Name, EncryptionType, Key);
        }

        public static bool operator==(CardDesignEncryptionKey self, CardDesignEncryptionKey other) {
            if (ReferenceEquals(self, other)) { return true; }
            if (self is null || other is null) { return false; }
            return self.Name == other.Name && self.EncryptionType == other.EncryptionType && self.Key.SequenceEqual(other.Key);
        }
        
        public static bool operator!=(CardDesignEncryptionKey self, CardDesignEncryptionKey other) {
            return !(self == other);
        }
    }
}
