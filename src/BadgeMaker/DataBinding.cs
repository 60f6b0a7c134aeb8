/*
 * Describes where one named dynamic field gets its value: a table column, the card serial number
 * or the status-check URL. The constructor is private, so bindings come only from the three
 * factories, and each factory fills only the configuration its source uses while the others stay
 * null. Equality is by value across name, source and both configurations.
 */
using BadgeMaker.Configuration;
using BadgeMakerShared.Util;

namespace BadgeMaker {
    public class DataBinding {
        public static DataBinding ForColumn(string name, ColumnConfiguration column) {
            return new DataBinding(name, DataBindingSource.Column, column: column);
        }

        public static DataBinding ForCardSerialNumber(string name, CardSerialNumberConfiguration cardSerialNumberConfiguration) {
            return new DataBinding(name, DataBindingSource.CardSerialNumber, cardSerialNumberConfiguration: cardSerialNumberConfiguration);
        }
        
        public static DataBinding ForStatusCheckUrl(string name) { 
            return new DataBinding(name, DataBindingSource.StatusCheckUrl);
        }

        public string Name { get; }
        public DataBindingSource Source { get; }
        public ColumnConfiguration Column { get; }
        public CardSerialNumberConfiguration CardSerialNumberConfiguration { get; }

        DataBinding(string name, DataBindingSource source, ColumnConfiguration column = null, CardSerialNumberConfiguration cardSerialNumberConfiguration = null) {
            Name = name;
            Source = source;
            Column = column;
            CardSerialNumberConfiguration = cardSerialNumberConfiguration;
        }

        public bool Equals(DataBinding other) {
            // The static Equals(object, object) treats two null configurations as equal, and other
            // != null is a reference check because the class defines no == operator.
            return other != null && Name == other.Name && Source == other.Source && Equals(Column, other.Column) && Equals(CardSerialNumberConfiguration, other.CardSerialNumberConfiguration);
        }

        public override bool Equals(object obj) {
            if (!(obj is DataBinding other)) { return false; }

            return Equals(other);
        }

        public override int GetHashCode() {
            return HashUtil.CreateHashCode(Name, Source, Column, CardSerialNumberConfiguration);
        }
    }
}
