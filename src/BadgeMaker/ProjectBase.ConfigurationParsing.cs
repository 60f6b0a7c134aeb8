/*
 * Turns stored configuration into typed objects for the project: small static parsers handle
 * identifiers, escaped enumeration lists, permission names, column type names and default values,
 * and instance loaders read the local data store to build image sources, triggers, card designs
 * with their bindings and barcode encryption keys, and the card-design link configuration. The
 * loaders share _localDataStore, and most of them resolve column references through a dictionary
 * keyed by column ID. LoadCardDesignLinkConfiguration relies on the array built by
 * LoadCardDesignInformation, so designs must be loaded first. Many parse failures fall back to
 * fixed defaults or null instead of throwing, but not all of them do.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using BadgeMaker;
using BadgeMaker.Configuration;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Design;
using Design.Rendering;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace BadgeMaker
{
  public abstract partial class ProjectBase : IProject, IDisposable
  {
    #region Serialization

    /// <summary>
    /// Reads the text as a JSON array of strings, one per identifier part, so '["a","b"]' gives a
    /// two-part identifier. Any exception, such as plain text that is not JSON or JSON that is not
    /// an array, falls back to a single-part identifier holding the whole raw string, so "abc"
    /// gives one part "abc".
    /// </summary>
    private static Identifier DeserializeIdentifier(string rawData)
    {
      try
      {
        JArray jArray = JsonConvert.DeserializeObject<JArray>(rawData);
        // Each array element is converted with Value<string>(), so the parts keep their JSON
        // order.
        return new Identifier(jArray.Select(part => part.Value<string>()));
      }
      catch
      {
        return new Identifier(rawData);
      }
    }

    #endregion

    #region Methods


    // Helper function to parse enumeration values (delimited and possibly escaped):
    private static string[] ParseEnumerationValues(string enumerationValueString)
    {
      // Null and empty input both give an empty array rather than one empty value.
      if (string.IsNullOrEmpty(enumerationValueString))
      {
        return new string[0];
      }

      List<string> values = new List<string>();
      StringBuilder currentValueString = new StringBuilder();
      bool nextCharacterEscaped = false;
      // A one-character state machine: a backslash marks only the next character as literal, so
      // "a,b\,c" yields "a" and "b,c", and "\\" yields a single literal backslash.
      for (int i = 0; i < enumerationValueString.Length; ++i)
      {
        char currentCharacter = enumerationValueString[i];
        if (!nextCharacterEscaped && currentCharacter == ',')
        {
          // Comma is an unescaped delimiter...
          values.Add(currentValueString.ToString());
          // The builder is reused for the next segment, so empty segments between commas are kept:
          // "a,,b" gives "a", "", "b".
          currentValueString.Clear();
        }
        else if (!nextCharacterEscaped && currentCharacter == '\\')
        {
          // Backslash is an escape character...
          nextCharacterEscaped = true;
        }
        else
        {
          // Anything else is copied as-is...
          currentValueString.Append(currentCharacter);
          // The escape applies to one character only and is cleared after that character is
          // copied.
          nextCharacterEscaped = false;
        }
      }

      // A final segment is added only if it is non-empty, so "a," gives just "a", while "," gives
      // a single empty string from the delimiter branch. A trailing lone backslash is dropped.
      if (currentValueString.Length > 0)
      {
        values.Add(currentValueString.ToString());
      }

      return values.ToArray();
    }

    #region Permissions bit-masks

    /// <summary>
    /// The names must be separated by exactly ", " (comma then space). "Read,EditRow" stays one
    /// token and matches nothing. Matching is case-sensitive, unknown names are ignored, and the
    /// singular stored names map to plural flags, e.g. "Read, CreateRow" gives Read | CreateRows. A
    /// null string throws on Split.
    /// </summary>
    private static TablePermissions ParseTablePermissions(string permissionNames)
    {
      string[] permissionNamesArray = permissionNames.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
      TablePermissions permissions = TablePermissions.None;
      if (permissionNamesArray.Contains("Read"))
      {
        permissions = permissions | TablePermissions.Read;
      }

      if (permissionNamesArray.Contains("CreateRow"))
      {
        permissions = permissions | TablePermissions.CreateRows;
      }

      if (permissionNamesArray.Contains("EditRow"))
      {
        permissions = permissions | TablePermissions.EditRows;
      }

      if (permissionNamesArray.Contains("RemoveRow"))
      {
        permissions = permissions | TablePermissions.DeleteRows;
      }

      return permissions;
    }

    #endregion

    #region Type parsing

    /// <summary>
    /// Comparison is exact and case-sensitive, so "integer", null, or any unlisted name all end up
    /// in the final Text branch.
    /// </summary>
    private static ColumnType ParseTypeName(string typeName)
    {
      // Type-mappings: "UniqueID" ~ Integer; "PhoneNumber" and "EmailAddress" ~ Text
      if (typeName == "UniqueID" || typeName == "Integer")
      {
        return ColumnType.Integer;
      }
      else if (typeName == "Text" || typeName == "PhoneNumber" || typeName == "EmailAddress")
      {
        return ColumnType.Text;
      }
      else if (typeName == "Enum")
      {
        return ColumnType.Enumeration;
      }
      else if (typeName == "Decimal")
      {
        return ColumnType.Numeric;
      }
      else if (typeName == "Bool")
      {
        return ColumnType.Boolean;
      }
      else if (typeName == "DateTime")
      {
        return ColumnType.DateTime;
      }
      else if (typeName == "Date")
      {
        return ColumnType.Date;
      }
      else if (typeName == "Binary")
      {
        return ColumnType.Binary;
      }
      else
      {
        // Default:
        return ColumnType.Text;
      }
    }

    /// <summary>
    /// Converts a stored default into a value of the column's runtime type: a string for Text and
    /// Enumeration, DateTime for Date and DateTime, long for Integer, double for Numeric, and bool
    /// for Boolean. Date and number parsing uses the current culture. For example, Integer with
    /// "42" returns 42L, while "4.2" returns null.
    /// </summary>
    private static object ParseDefaultValue(ColumnType type, string defaultValue)
    {
      // Null or empty text means no default, whatever the type.
      if (string.IsNullOrEmpty(defaultValue))
      {
        return null;
      }

      if (type == ColumnType.Text || type == ColumnType.Enumeration)
      {
        return defaultValue;
      }
      else if (type == ColumnType.Date || type == ColumnType.DateTime)
      {
        DateTime parsedDateTimeValue;
        if (DateTime.TryParse(defaultValue, out parsedDateTimeValue))
        {
          return parsedDateTimeValue;
        }
      }
      else if (type == ColumnType.Integer)
      {
        long parsedIntegerValue;
        if (long.TryParse(defaultValue, out parsedIntegerValue))
        {
          return parsedIntegerValue;
        }
      }
      else if (type == ColumnType.Numeric)
      {
        double parsedNumeralValue;
        if (double.TryParse(defaultValue, out parsedNumeralValue))
        {
          return parsedNumeralValue;
        }
      }
      else if (type == ColumnType.Boolean)
      {
        bool parsedBooleanValue;
        if (bool.TryParse(defaultValue, out parsedBooleanValue))
        {
          return parsedBooleanValue;
        }
      }

      // Reached when TryParse fails, or for types with no branch here such as Binary, so the
      // caller sees no default instead of an error.
      return null;
    }

    #endregion

    #region Configuration Loading

    /// <summary>
    /// The rows are read eagerly, but the returned sequence is lazy. Each enumeration runs the
    /// Select again and builds new objects, and Enum.Parse errors appear only when the sequence is
    /// enumerated, not when this method returns.
    /// </summary>
    private IEnumerable<ImageSourceConfiguration> LoadImageSourceConfigurations(
      IEnumerable<DataSourceConfiguration> dataSourceConfigurations)
    {
      DataRow[] rows = _localDataStore
        .SelectData(new SelectDataCommand(DB.ImageSource_Table))
        .Rows
        .Cast<DataRow>()
        .ToArray();

      // Flattens every column of every table across all data sources. Each image row then searches
      // this flattened sequence linearly for its column ID.
      var columnConfigurations = dataSourceConfigurations.SelectMany(dataSource => dataSource.Tables.SelectMany(table => table.Columns));
      return rows.Select(row =>
                         {
                           ImageFormat imageFormat;
                           // A missing or unrecognized image format falls back to Png.
                           if (!Enum.TryParse(row.Field<string>(DB.ImageSource_Table.ImageFormat_Column), out imageFormat))
                           {
                             imageFormat = ImageFormat.Png;
                           }

                           // A null maximum size becomes 0. The stored long is narrowed to int.
                           int maximumImageSize = (int)row.Field<long?>(DB.ImageSource_Table.MaxImageSize_Column).GetValueOrDefault();

                           // Image type, source type and permissions use Enum.Parse, which throws
                           // on null or unknown names, unlike the format's fallback above. The
                           // column is null when no configured column has the stored ID.
                           return new ImageSourceConfiguration(row.Field<long>(DB.ImageSource_Table.Id_Column),
                                                               (Configuration.BiometricImageType)Enum.Parse(typeof(Configuration.BiometricImageType), row.Field<string>(DB.ImageSource_Table.ImageType_Column)),
                                                               imageFormat,
                                                               maximumImageSize,
                                                               columnConfigurations.FirstOrDefault(column => column.ID == row.Field<long>(DB.ImageSource_Table.ColumnId_Column)),
                                                               (ImageSourceType)Enum.Parse(typeof(ImageSourceType), row.Field<string>(DB.ImageSource_Table.Type_Column)),
                                                               (ImageSourcePermissions)Enum.Parse(typeof(ImageSourcePermissions), row.Field<string>(DB.ImageSource_Table.Permissions_Column)),
                                                               row.Field<string>(DB.ImageSource_Table.UrlPrefix_Column),
                                                               row.Field<string>(DB.ImageSource_Table.UrlPostfix_Column));
                         });
    }

    /// <summary>
    /// Builds one Trigger per stored row, materialized with ToArray. Condition, action and date
    /// unit are stored as integers and cast straight to their enums without validation. The
    /// non-nullable columns are read with Field&lt;long&gt;, so a null in any of them throws.
    /// </summary>
    private IEnumerable<Trigger> LoadTriggers(IDictionary<long, ColumnConfiguration> columns)
    {
      var rows = this._localDataStore.SelectData(new SelectDataCommand(DB.Triggers_Table)).Rows.OfType<DataRow>();
      return rows
        .Select(row =>
                {
                  var triggerId = row.Field<long>(DB.Triggers_Table.Id_Column);
                  var targetColumnId = row.Field<long>(DB.Triggers_Table.TargetColumnId_Column);
                  var condition = (Configuration.TriggerCondition)row.Field<long>(DB.Triggers_Table.Condition_Column);
                  var action = (TriggerAction)row.Field<long>(DB.Triggers_Table.Action_Column);
                  var state = row.Field<long>(DB.Triggers_Table.State_Column);
                  var value = row.Field<long>(DB.Triggers_Table.Value_Column);
                  var constantValue = row.Field<string>(DB.Triggers_Table.ConstantValue_Column);
                  var dateIncrementUnit = (DateUnit)row.Field<long>(DB.Triggers_Table.DateIncrementUnit_Column);
                  var dateIncrementValue = row.Field<long>(DB.Triggers_Table.DateIncrementValue_Column);
                  var invertCsn = row.Field<bool?>(DB.Triggers_Table.InvertCsn_Column);
                  var minimumRandomValue = row.Field<long?>(DB.Triggers_Table.MinRandomValue_Column);
                  var maximumRandomValue = row.Field<long?>(DB.Triggers_Table.MaxRandomValue_Column);
                  // A target column missing from the dictionary gives a trigger with a null column
                  // instead of an exception.
                  var columnConfiguration = columns.ContainsKey(targetColumnId) ? columns[targetColumnId] : null;
                  var trigger =
                    new Trigger(triggerId, columnConfiguration, condition, action)
                    {
                      State = state,
                      Value = value,
                      ConstantValue = constantValue,
                      DateIncrementUnit = dateIncrementUnit,
                      DateIncrementValue = dateIncrementValue
                    };
                  // A null flag counts as false.
                  trigger.InvertCardSerialNumber = invertCsn == true;
                  // Decimal serial-number format is chosen only when the action is
                  // SetCardSerialNumber and the constant text is exactly "dec". Any other text
                  // leaves the flag false.
                  trigger.UseDecimalCardSerialNumberFormat = action == TriggerAction.SetCardSerialNumber && constantValue == "dec";
                  // Missing random bounds default to the full non-negative int range, 0 to
                  // int.MaxValue. Stored values are narrowed to int.
                  trigger.MinimumRandomValue = minimumRandomValue.HasValue ? (int)minimumRandomValue.Value : 0;
                  trigger.MaximumRandomValue = maximumRandomValue.HasValue ? (int)maximumRandomValue.Value : int.MaxValue;
                  // The constant value doubles as a field name, but only for the
                  // SetCardNumberField action.
                  trigger.CardNumberFieldName = action == TriggerAction.SetCardNumberField ? constantValue : null;
                  return trigger;
                })
        .ToArray();
    }

    /// <summary>
    /// Loads bindings for all layouts in one query and groups them by layout ID. It then builds one
    /// CardDesignInfo per layout row, parsing that layout's design file and querying its encryption
    /// keys separately. Failures inside the try block are logged and give a placeholder design
    /// instead of aborting the whole load. Reading the row fields before the try is not covered by
    /// this fallback.
    /// </summary>
    private CardDesignInfo[] LoadCardDesignInformation(IDictionary<long, ColumnConfiguration> columns)
    {
      var bindingRows = _localDataStore.SelectData(new SelectDataCommand(DB.LayoutBindings_Table)).Rows;
      // ToLookup is eager, so LoadDataBinding runs for every binding row here, including rows
      // whose layout ID has no layout row.
      var bindingsLookup = bindingRows
        .OfType<DataRow>()
        .ToLookup(row => row.Field<long>(DB.LayoutBindings_Table.LayoutId_Column),
                  row =>
                  {
                    string dynamicFieldName = row.Field<string>(DB.LayoutBindings_Table.DynamicFieldName_Column);
                    long? dataColumnId = row.Field<long?>(DB.LayoutBindings_Table.DataColumnId_Column);
                    string specialData = row.Field<string>(DB.LayoutBindings_Table.SpecialData_Column);
                    return LoadDataBinding(dynamicFieldName, dataColumnId, specialData, columns);
                  });

      var layoutRows = _localDataStore.SelectData(new SelectDataCommand(DB.Layout_Table)).Rows;
      return layoutRows
        .OfType<DataRow>()
        .Select(row =>
                {
                  var id = row.Field<long>(DB.Layout_Table.Id_Column);
                  DateTime modifiedDate = row.Field<DateTime>(DB.Layout_Table.LastUpdate_Column);
                  string path = row.Field<string>(DB.Layout_Table.Path_Column);
                  long? cciId = row.Field<long?>(DB.Layout_Table.CciId_Column);
                  long? statusCheckTemplateId = row.Field<long?>(DB.Layout_Table.StatusCheckTemplateId_Column);

                  PrintEncodingBehavior encodingBehavior;
                  if (!Enum.TryParse(row.Field<string>(DB.Layout_Table.PrintEncodingBehavior_Column),
                                     out encodingBehavior))
                  {
                    encodingBehavior = PrintEncodingBehavior.Encode;
                  }

                  DateUnit validityPeriodUnit;
                  // Validity defaults to 3 Months. If the unit is "Weeks" and the stored value is
                  // 2, the result is 2 Weeks. If the unit parses but the value is null, the unit
                  // is reset to Months and the result is 3 Months. If the unit fails to parse, the
                  // value is never read and the result is also 3 Months.
                  long validityPeriodValue = 3;
                  long? storedValidityPeriodValue = null;
                  if (Enum.TryParse(row.Field<string>(DB.Layout_Table.ManagedCredentialValidityPeriodUnit_Column),
                                    out validityPeriodUnit))
                  {
                    storedValidityPeriodValue = row.Field<long?>(DB.Layout_Table.ManagedCredentialValidityPeriodValue_Column);
                  }

                  if (storedValidityPeriodValue.HasValue)
                  {
                    validityPeriodValue = storedValidityPeriodValue.Value;
                  }
                  else
                  {
                    validityPeriodUnit = DateUnit.Months;
                  }

                  ManagedCredentialUpdateBehavior managedCredentialUpdateBehavior;
                  if (!Enum.TryParse(row.Field<string>(DB.Layout_Table.ManagedCredentialUpdateBehavior_Column),
                                     out managedCredentialUpdateBehavior))
                  {
                    managedCredentialUpdateBehavior = ManagedCredentialUpdateBehavior.ExtendValidityPeriod;
                  }

                  try
                  {
                    // The stored path names both the subfolder and the file, so path "Visitor"
                    // resolves to <designs folder>/Visitor/Visitor.scd.
                    var designFilePath = Path.Combine(this._cardDesignsFolder, path, path + ".scd");
                    var hash = CardDesignInfo.GetFileHash(designFilePath);
                    var design = CardDesignParser.Parse(designFilePath);
                    var isSingleSided = design.IsSingleSided;
                    var hasMagstripe = design.HasMagstripe;
                    // The design counts as dynamic if any layer on either side is not Static. The
                    // non-short-circuit | evaluates both sides.
                    var isDynamic = design.FrontDocument.Layers.Any(layer => layer.Type != LayerType.Static) |
                                    design.BackDocument.Layers.Any(layer => layer.Type != LayerType.Static);
                    // The status URL counts as dynamic only when a digital ID exists and its
                    // document either has a reference or contains at least one element.
                    var isDynamicStatusUrl = design.DigitalID != null &&
                                             (design.DigitalID.Document.HasReference ||
                                              design.DigitalID.Document.Elements.Any());
                    var canCreateCredential = design.WalletPass != null;

                    // Layouts with no binding rows get an empty array here, whereas the failure
                    // fallback passes null.
                    var bindings = bindingsLookup.Contains(id) ? bindingsLookup[id].ToArray() : new DataBinding[0];

                    // One query per layout, filtered on this layout's ID.
                    var encryptionKeyRows = this._localDataStore.SelectData(new SelectDataCommand(DB.BarcodeEncryption_Table, filter: new Operation(Operator.Equal, new Identifier(DB.BarcodeEncryption_Table.LayoutId_Column), id))).Rows;
                    // This sequence is lazy, but it is materialized by ToArray in the constructor
                    // call inside the try. Bad enum names or bad base64 therefore land in the
                    // catch and produce the placeholder.
                    var encryptionKeys = encryptionKeyRows.OfType<DataRow>().Select(keyRow =>
                                                                                    {
                                                                                      // The numeric key ID is turned into its decimal
                                                                                      // string form.
                                                                                      var keyId = keyRow.Field<long>(DB.BarcodeEncryption_Table.KeyId_Column).ToString();
                                                                                      var encryptionType = (CardDesignEncryptionType)Enum.Parse(typeof(CardDesignEncryptionType), keyRow.Field<string>(DB.BarcodeEncryption_Table.EncryptionType_Column));
                                                                                      // Keys are stored as base64 text and decoded to raw
                                                                                      // bytes.
                                                                                      var keyBytes = Convert.FromBase64String(keyRow.Field<string>(DB.BarcodeEncryption_Table.Key_Column));
                                                                                      return new CardDesignEncryptionKey(keyId, encryptionType, keyBytes);
                                                                                    });

                    return new CardDesignInfo(id,
                                              modifiedDate,
                                              hash,
                                              path,
                                              cciId,
                                              statusCheckTemplateId,
                                              encodingBehavior,
                                              isSingleSided,
                                              hasMagstripe,
                                              isDynamic,
                                              isDynamicStatusUrl,
                                              canCreateCredential,
                                              new ValidityPeriod((int)validityPeriodValue, validityPeriodUnit),
                                              managedCredentialUpdateBehavior,
                                              bindings,
                                              encryptionKeys.ToArray());
                  }
                  catch (Exception e)
                  {
                    // The warning names both the layout ID and the path so the failing design can
                    // be found.
                    Logger.Warning(String.Format("Failed to load card-design #{0} ('{1}'):", id, path), e);
                    // Placeholder values: empty hash, Encode behavior, single-sided, no magstripe,
                    // not dynamic, no credential, 3-month validity, ExtendValidityPeriod, and null
                    // bindings and keys.
                    return new CardDesignInfo(id,
                                              modifiedDate,
                                              Array.Empty<byte>(),
                                              path,
                                              cciId,
                                              statusCheckTemplateId,
                                              PrintEncodingBehavior.Encode,
                                              true,
                                              false,
                                              false,
                                              false,
                                              false,
                                              new ValidityPeriod(3, DateUnit.Months),
                                              ManagedCredentialUpdateBehavior.ExtendValidityPeriod,
                                              null,
                                              null);
                  }
                })
        .ToArray();
    }

    /// <summary>
    /// Special data, when present, is XML whose root name picks the binding kind: "csn" gives a
    /// card serial number binding and "status_check_url" gives a status URL binding. Any other root
    /// name, or an XML error, falls through to a plain column binding. A "csn" element without both
    /// the format and inverted attributes throws on .Value, which is logged here and also ends in a
    /// column binding.
    /// </summary>
    private DataBinding LoadDataBinding(string name, long? columnID, string specialData, IDictionary<long, ColumnConfiguration> columns)
    {
      if (specialData != null)
      {
        try
        {
          XElement bindingElement = XDocument.Parse(specialData).Root;
          if (bindingElement.Name == "csn")
          {
            CardSerialNumberFormat format = CardSerialNumberFormat.Hexadecimal;
            bool inverted = false;
            Enum.TryParse(bindingElement.Attribute("format").Value, out format);
            bool.TryParse(bindingElement.Attribute("inverted").Value, out inverted);
            return DataBinding.ForCardSerialNumber(name, new CardSerialNumberConfiguration(format, inverted));
          }
          else if (bindingElement.Name == "status_check_url")
          {
            return DataBinding.ForStatusCheckUrl(name);
          }
        }
        catch (Exception e)
        {
          Logger.Warning("Failed to parse card design binding configuration:", e);
        }
      }

      ColumnConfiguration dataColumnConfig;
      // The column is null when there is no column ID or the ID is not in the dictionary.
      return DataBinding.ForColumn(name, columnID.HasValue && columns.TryGetValue(columnID.Value, out dataColumnConfig) ? dataColumnConfig : null);
    }

    /// <summary>
    /// Reads the metadata entry "card_design_column_id" to find the column whose value selects a
    /// design. It then maps each stored value to its design. The empty-string value is pulled out
    /// as the fallback design and removed from the map.
    /// </summary>
    private CardDesignLinkConfiguration LoadCardDesignLinkConfiguration(IDictionary<long, ColumnConfiguration> columns,
                                                                        CardDesignInfo[] cardDesignInfos)
    {
      DataRow designDefaultColumnRow = _localDataStore.SelectData(new SelectDataCommand(DB.MetaData_Table, new string[] { DB.MetaData_Table.Value_Column }, filter: Operation.Equal(new Identifier(DB.MetaData_Table.Name_Column), "card_design_column_id")))
                                                     .Rows.Cast<DataRow>().FirstOrDefault();
      string defaultColumnIdRaw = designDefaultColumnRow != null ? designDefaultColumnRow.Field<string>(DB.MetaData_Table.Value_Column) : null;
      long defaultColumnId = 0;
      ColumnConfiguration designColumnLink = null;
      // A missing entry, non-numeric text or an unknown column ID leaves the link column null.
      // long.TryParse returns false for null.
      if (long.TryParse(defaultColumnIdRaw, out defaultColumnId) && columns.ContainsKey(defaultColumnId))
      {
        designColumnLink = columns[defaultColumnId];
      }

      DataRow[] cardDesignMappingRows = _localDataStore.SelectData(new SelectDataCommand(DB.CardDesignMapping_Table)).Rows.Cast<DataRow>().ToArray();
      var rowToCardDesignMapping = new Dictionary<string, CardDesignInfo>();
      foreach (DataRow row in cardDesignMappingRows)
      {
        string linkValue = row.Field<string>(DB.CardDesignMapping_Table.Value_Column);
        // A design ID not present among the loaded designs maps the value to null.
        CardDesignInfo cdInfo = cardDesignInfos.FirstOrDefault(cardDesign => cardDesign.ID == row.Field<long>(DB.CardDesignMapping_Table.CardDesignId_Column));
        // Rows with duplicate values overwrite earlier ones, so the last row read wins.
        rowToCardDesignMapping[linkValue] = cdInfo;
      }

      CardDesignInfo defaultCardDesign = null;
      if (rowToCardDesignMapping.ContainsKey(""))
      {
        defaultCardDesign = rowToCardDesignMapping[""];
        rowToCardDesignMapping.Remove("");
      }

      return new CardDesignLinkConfiguration(designColumnLink, rowToCardDesignMapping, defaultCardDesign);
    }

    #endregion
    #endregion
  }
}
