/*
 * Holds a card design's settings and turns them into two callbacks used while producing a card:
 * one resolves a design's dynamic fields to values, the other encrypts text with a named key. The
 * instance methods pass the design's own Bindings and EncryptionKeys to static builders, which
 * snapshot them and return closures. GetBlockCipher supplies the CBC cipher for the encryption
 * callback, and GetFileHash computes a SHA-256 over a file. Equality compares every stored setting
 * except ScdHash.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using Common;
using Common.Extensions;
using Design;
using BadgeMaker.Configuration;
using BadgeMakerShared.Util;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities;

namespace BadgeMaker {
    public class CardDesignInfo {
        /// <summary>
        /// ID can be assigned inside the assembly after construction; Equals compares it, but
        /// GetHashCode leaves it out.
        /// </summary>
        public long ID { get; internal set; }
        public DateTime UpdatedAt { get; }
        public IReadOnlyList<byte> ScdHash { get; }
        public string Name { get; }
        public long? CCI_ID { get; }
        public long? StatusCheckTemplateID { get; }
        public PrintEncodingBehavior PrintEncodingBehavior { get; }
        public bool IsSingleSided { get; }
        public bool HasMagstripe { get; }
        public bool HasSpecialLayer { get; }
        public bool HasValidDigitalIdComponent { get; }
        public bool HasWalletPass { get; }
        public ValidityPeriod ManagedCredentialValidityPeriod { get; }
        public ManagedCredentialUpdateBehavior ManagedCredentialUpdateBehavior { get; }
        public bool HasStatusCheckBinding => Bindings.Values.Any(binding => binding.Source == DataBindingSource.StatusCheckUrl);
        public IReadOnlyDictionary<string, DataBinding> Bindings { get; }
        public ReadOnlyCollection<CardDesignEncryptionKey> EncryptionKeys { get; }

        public CardDesignInfo(long id, DateTime updatedAt, IEnumerable<byte> scdHash, string name, long? cciID, long? statusCheckTemplateID, PrintEncodingBehavior printEncodingBehavior, bool isSingleSided, bool hasMagstripe, bool hasSpecialLayer, bool hasValidDigitalIdComponent, bool hasWalletPass, ValidityPeriod managedCredentialValidityPeriod, ManagedCredentialUpdateBehavior managedCredentialUpdateBehavior, IEnumerable<DataBinding> bindings, IEnumerable<CardDesignEncryptionKey> encryptionKeys) {
            ID = id;
            UpdatedAt = updatedAt;
            ScdHash = scdHash.ToArray();
            Name = name;
            CCI_ID = cciID;
            StatusCheckTemplateID = statusCheckTemplateID;
            PrintEncodingBehavior = printEncodingBehavior;
            IsSingleSided = isSingleSided;
            HasMagstripe = hasMagstripe;
            HasSpecialLayer = hasSpecialLayer;
            HasValidDigitalIdComponent = hasValidDigitalIdComponent;
            HasWalletPass = hasWalletPass;
            ManagedCredentialValidityPeriod = managedCredentialValidityPeriod;
            ManagedCredentialUpdateBehavior = managedCredentialUpdateBehavior;
            // Distinct gets a comparer that matches on Name alone and keeps the first binding it
            // meets for each name, before ToDictionary keys by Name; a null sequence gives an
            // empty dictionary.
            Bindings = new ReadOnlyDictionary<string, DataBinding>(bindings?.Distinct(new EqualComparer<DataBinding>((a, b) => a.Name == b.Name)).ToDictionary(binding => binding.Name, binding => binding) ?? new Dictionary<string, DataBinding>());
            // Order is kept, which matters because Equals compares keys in sequence.
            EncryptionKeys = new ReadOnlyCollection<CardDesignEncryptionKey>(encryptionKeys?.ToArray() ?? new CardDesignEncryptionKey[0]);
        }

        public Func<DynamicField, object> MakeResolveDataCallback(IDictionary<string, object> data, IDictionary<DataBindingSource, string> specialData) {
            // The values come from a dictionary keyed by name, so no name repeats when the static
            // builder calls ToDictionary.
            return MakeResolveDataCallback(Bindings.Values, data, specialData);
        }

        public Func<int, string, byte[]> MakeEncryptionCallback() {
            return MakeEncryptionCallback(EncryptionKeys);
        }
        
        /// <summary>
        /// The name lookup is built once, when the callback is made, and ToDictionary throws if two
        /// bindings share a name. The closure holds data and specialData themselves, so later
        /// changes to them are still seen.
        /// </summary>
        public static Func<DynamicField, object> MakeResolveDataCallback(IEnumerable<DataBinding> bindings, IDictionary<string, object> data, IDictionary<DataBindingSource, string> specialData) {
            var bindingLookup = bindings.ToDictionary(binding => binding.Name, binding => binding);
            return (DynamicField dynamicField) => {
                // A field with no name or no matching binding resolves to null, as does a binding
                // whose value can't be found.
                if (dynamicField.Name == null || !bindingLookup.ContainsKey(dynamicField.Name)) {
                    return null;
                }
                var binding = bindingLookup[dynamicField.Name];
                switch (binding.Source) {
                    case DataBindingSource.Column:
                        var columnName = binding.Column?.FullColumnName;
                        if (columnName != null && data.ContainsKey(columnName)) {
                            return data[columnName];
                        }
                        break;
                    case DataBindingSource.CardSerialNumber:
                        string cardSn = null;
                        if (specialData.TryGetValue(DataBindingSource.CardSerialNumber, out cardSn)) {
                            // The serial is read as hex digit pairs, so "0A1B" gives bytes 0x0A,
                            // 0x1B; an odd trailing digit is dropped, and a non-hex pair makes
                            // byte.Parse throw.
                            var cardSnBytes = Enumerable.Range(0, cardSn.Length / 2)
                              .Select(i => byte.Parse(cardSn.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber)).ToArray();
                            // Inverted reverses the byte order, so "0A1B" becomes 0x1B, 0x0A.
                            if (binding.CardSerialNumberConfiguration?.IsInverted ?? false) {
                                cardSnBytes = cardSnBytes.Reverse().ToArray();
                            }
                            if (binding.CardSerialNumberConfiguration?.Format == CardSerialNumberFormat.Hexadecimal) {
                                // Writes two uppercase digits per byte: "0A1B", or "1B0A" when
                                // inverted.
                                return String.Join("", cardSnBytes.Select(b => b.ToString("X2")));
                            }
                            // BigInteger reads the bytes little-endian, so the first byte is the
                            // least significant: "0A1B" gives 0x1B0A = 6922, and inverted it gives
                            // 0x0A1B = 2587. Any other format, or no configuration, yields null.
                            if (binding.CardSerialNumberConfiguration?.Format == CardSerialNumberFormat.Decimal) {
                                // Pad with 0x00 to ensure positive number.
                                var padded = cardSnBytes.Concat(new byte[1]).ToArray();
                                // The added zero becomes the most significant byte, so "FF" reads
                                // as 255 rather than -1.
                                return new BigInteger(padded).ToString();
                            }
                        }
                        break;
                    default:
                        string value;
                        // Any other source, such as the status-check URL, is a ready string in
                        // specialData keyed by that source.
                        if (specialData.TryGetValue(binding.Source, out value)) {
                            return value;
                        }
                        break;
                }
                return null;
            };
        }

        /// <summary>
        /// The keys are copied once. Each call looks for the key whose Name equals the decimal text
        /// of keyIndex, so index 2 matches a key named "2", and throws ArgumentException if none
        /// does.
        /// </summary>
        public static Func<int, string, byte[]> MakeEncryptionCallback(IEnumerable<CardDesignEncryptionKey> encryptionKeys) {
            var encryptionKeysArray = encryptionKeys.ToArray();
            return (keyIndex, plainText) => {
                var encryptionKey = encryptionKeysArray.FirstOrDefault(key => key.Name == keyIndex.ToString());
                if (encryptionKey == null) {
                    throw new ArgumentException("Invalid encryption key ID.");
                }
                var plainTextBytes = System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(plainText);
                // A new cipher is built on every call, so CBC chaining starts again from the IV
                // instead of carrying on from an earlier call.
                var cbc = GetBlockCipher(encryptionKey);
                // Zero bytes pad the text up to a whole block: with AES's 16-byte block, 20 bytes
                // become 32. A length that is already a multiple, including 0, is left as it is,
                // so an empty string yields an empty result.
                if (plainTextBytes.Length % cbc.GetBlockSize() > 0) {
                    plainTextBytes = plainTextBytes.Concat(new byte[cbc.GetBlockSize() - plainTextBytes.Length % cbc.GetBlockSize()]).ToArray();
                }
                var cipherTextBytes = new byte[plainTextBytes.Length];
                var offset = 0;
                while (offset < plainTextBytes.Length) {
                    cbc.ProcessBlock(plainTextBytes, offset, cipherTextBytes, offset);
                    offset += cbc.GetBlockSize();
                }
                return cipherTextBytes;
            };
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns the 32-byte digest. FileShare.Read lets
        /// other readers keep the file open, and a missing file throws.
        /// </summary>
        public static byte[] GetFileHash(string scdPath) {
            using (var file = File.Open(scdPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create()) {
                return sha.ComputeHash(file);
            }
        }

        /// <summary>
        /// Both branches wrap the engine in CBC and set it up for encryption with a zero-filled IV
        /// one block long, which is 8 bytes for TDES and 16 for AES. The key bytes go straight to
        /// BouncyCastle, which rejects key lengths the engine doesn't support. Any other type
        /// throws.
        /// </summary>
        static IBlockCipher GetBlockCipher(CardDesignEncryptionKey encryptionKey) {
            if (encryptionKey.EncryptionType == CardDesignEncryptionType.TDES) {
                var cipher = new CbcBlockCipher(new DesEdeEngine());
                cipher.Init(true, new ParametersWithIV(new DesEdeParameters(encryptionKey.Key.ToArray()), new byte[cipher.GetBlockSize()]));
                return cipher;
            } else if (encryptionKey.EncryptionType == CardDesignEncryptionType.AES) {
                var cipher = new CbcBlockCipher(new AesEngine());
                cipher.Init(true, new ParametersWithIV(new KeyParameter(encryptionKey.Key.ToArray()), new byte[cipher.GetBlockSize()]));
                return cipher;
            }
            throw new ArgumentException("Invalid encryption type");
        }

        /// <summary>
        /// Encryption keys must match in the same order, and bindings are compared through
        /// DictionaryEqual.
        /// </summary>
        public bool Equals(CardDesignInfo other) {
            if (other == null) {
                return false;
            }
            return ID == other.ID
              && UpdatedAt == other.UpdatedAt
              && Name == other.Name
              && CCI_ID == other.CCI_ID
              && StatusCheckTemplateID == other.StatusCheckTemplateID
              && PrintEncodingBehavior == other.PrintEncodingBehavior
              && IsSingleSided == other.IsSingleSided
              && HasMagstripe == other.HasMagstripe
              && HasSpecialLayer == other.HasSpecialLayer
              && HasValidDigitalIdComponent == other.HasValidDigitalIdComponent
              && HasWalletPass == other.HasWalletPass
              && ManagedCredentialValidityPeriod.Equals(other.ManagedCredentialValidityPeriod)
              && ManagedCredentialUpdateBehavior == other.ManagedCredentialUpdateBehavior
              && Bindings.DictionaryEqual(other.Bindings)
              && EncryptionKeys.SequenceEqual(other.EncryptionKeys);
        }

        public override bool Equals(object obj) {
            return Equals(obj as CardDesignInfo);
        }

        public override int GetHashCode() {
            return HashUtil.CreateHashCode(UpdatedAt, Name, CCI_ID, IsSingleSided, PrintEncodingBehavior, HasMagstripe, HashUtil.CreateHashCode(Bindings), HashUtil.CreateHashCode(EncryptionKeys));
        }
    }
}
