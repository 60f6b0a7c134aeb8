/*
 * Describes how status check data is built: a StatusCheckIssuance per issuance kind (digital ID
 * and print), and per template a set of property bindings keyed by property name. Each binding
 * takes its value from a column, optionally translated through value mappings, from a static
 * string, or from a biometric image type, depending on the constructor used. All four types expose
 * only getter properties and override Equals with a matching GetHashCode, so configurations
 * compare by content. Template and value-mapping lists must match in order, while bindings compare
 * as dictionaries.
 */
using BadgeMaker.DigitalIDs;
using BadgeMakerShared.Util;
using Common;
using Common.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BadgeMaker.Configuration
{
	public class StatusCheckConfiguration
	{
		public StatusCheckConfiguration(StatusCheckIssuance digitalIdIssuance, StatusCheckIssuance printIssuance,
			IEnumerable<StatusCheckTemplateConfiguration> templateConfigurations)
		{
			DigitalIdIssuance = digitalIdIssuance;
			PrintIssuance = printIssuance;
			// A null sequence becomes an empty list; copying to an array enumerates the input
			// once, so later changes to the caller's collection do not show.
			TemplateConfigurations = new ReadOnlyCollection<StatusCheckTemplateConfiguration>(templateConfigurations?.ToArray() ?? Array.Empty<StatusCheckTemplateConfiguration>());
		}

		public StatusCheckIssuance DigitalIdIssuance { get; }
		public StatusCheckIssuance PrintIssuance { get; }

		public IReadOnlyList<StatusCheckTemplateConfiguration> TemplateConfigurations { get; }

		public override bool Equals(object obj)
		{
			// Issuance values compare with ==, and the templates must match one by one in the same
			// order.
			return obj is StatusCheckConfiguration o &&
				DigitalIdIssuance == o.DigitalIdIssuance &&
				PrintIssuance == o.PrintIssuance &&
				TemplateConfigurations.SequenceEqual(o.TemplateConfigurations);
		}

		public override int GetHashCode()
		{
			return HashUtil.CreateHashCode(DigitalIdIssuance, PrintIssuance,
				HashUtil.CreateHashCode(TemplateConfigurations));
		}
	}

	public class StatusCheckTemplateConfiguration
	{
		public StatusCheckTemplateConfiguration(long id, IEnumerable<StatusCheckPropertyBinding> bindings)
		{
			ID = id;
			// Distinct is given a comparer that matches bindings by Name, ahead of ToDictionary,
			// which throws on a repeated key; a null sequence gives an empty dictionary.
			Bindings = new ReadOnlyDictionary<string, StatusCheckPropertyBinding>(
				bindings?.Distinct(new EqualComparer<StatusCheckPropertyBinding>((a, b) => a.Name == b.Name))
					?.ToDictionary(binding => binding.Name, binding => binding) ??
				new Dictionary<string, StatusCheckPropertyBinding>());
		}

		public long ID { get; }

		/// <summary>
		/// Mapping from Status Check property names to bindings.
		/// </summary>
		public IReadOnlyDictionary<string, StatusCheckPropertyBinding> Bindings { get; }

		public bool HasBinding(ColumnConfiguration column)
		{
			// Matches by column ID, not by reference. Bindings without a column (static, image or
			// unused) never match, and a null column returns false.
			return column != null && Bindings.Values.Any(binding => binding.Column?.ID == column.ID);
		}

		public bool HasBinding(BiometricImageType imageType)
		{
			// Only image-sourced bindings count, so an image binding whose ImageType is null never
			// matches a given type.
			return Bindings.Values.Any(binding => binding.Source == StatusCheckBindingSource.Image && binding.ImageType == imageType);
		}

		public override bool Equals(object obj)
		{
			return obj is StatusCheckTemplateConfiguration o &&
				ID == o.ID &&
				Bindings.DictionaryEqual(o.Bindings);
		}

		public override int GetHashCode()
		{
			return HashUtil.CreateHashCode(ID,
				HashUtil.CreateHashCode(Bindings));
		}
	}

	public class StatusCheckPropertyBinding
	{
		public StatusCheckPropertyBinding(string name, ColumnConfiguration column,
			IEnumerable<StatusCheckValueMapping> valueMappings)
		{
			Name = name;
			// Each constructor fixes Source; the properties that belong to the other sources keep
			// their defaults of null or an empty ValueMappings.
			Source = StatusCheckBindingSource.Column;
			Column = column;
			ValueMappings = valueMappings?.ToArray() ?? Array.Empty<StatusCheckValueMapping>();
		}

		public StatusCheckPropertyBinding(string name, string staticValue)
		{
			Name = name;
			Source = StatusCheckBindingSource.StaticValue;
			StaticValue = staticValue;
		}

		public StatusCheckPropertyBinding(string name, BiometricImageType? imageType)
		{
			Name = name;
			Source = StatusCheckBindingSource.Image;
			ImageType = imageType;
		}

		public string Name { get; }
		public StatusCheckBindingSource Source { get; }
		public ColumnConfiguration Column { get; }
		public string StaticValue { get; }
		public BiometricImageType? ImageType { get; }

		/// <summary>
		/// Starts empty so static and image bindings, whose constructors leave it unset, still
		/// compare and hash without null checks.
		/// </summary>
		public IReadOnlyList<StatusCheckValueMapping> ValueMappings { get; } = Array.Empty<StatusCheckValueMapping>();

		/// <summary>
		/// Only a column binding with a null column is unused; static and image bindings never are.
		/// </summary>
		public bool IsUnused => Source == StatusCheckBindingSource.Column && Column == null;

		public override bool Equals(object obj)
		{
			return obj is StatusCheckPropertyBinding o &&
				Name == o.Name &&
				Source == o.Source &&
				Equals(Column, o.Column) &&
				StaticValue == o.StaticValue &&
				ImageType == o.ImageType &&
				ValueMappings.SequenceEqual(o.ValueMappings);
		}

		public override int GetHashCode()
		{
			return HashUtil.CreateHashCode(Name, Source, Column, StaticValue, ImageType,
				HashUtil.CreateHashCode(ValueMappings));
		}
	}

	public class StatusCheckValueMapping
	{
		public StatusCheckValueMapping(string sourceValue, string toValue)
		{
			SourceValue = sourceValue;
			ToValue = toValue;
		}

		/// <summary>
		/// The source value this mapping applies to, or <see langword="null" /> for the fallback case.
		/// </summary>
		public string SourceValue { get; }

		/// <summary>
		/// The converted value.
		/// </summary>
		public string ToValue { get; }

		public override bool Equals(object obj)
		{
			return obj is StatusCheckValueMapping o &&
				SourceValue == o.SourceValue &&
				ToValue == o.ToValue;
		}

		public override int GetHashCode()
		{
			return HashUtil.CreateHashCode(SourceValue, ToValue);
		}
	}
}
