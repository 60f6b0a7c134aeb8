/*
 * Describes one card encoding definition: its ID, update time, name, chip type and its data
 * bindings keyed by name. GetCciType picks the CCIType enum value from the runtime class of a
 * parsed definition's encoding instruction object.
 */
using BadgeMakerShared.Util;
using CCIParser.Chip;
using CCIParser.Chip.Classic;
using CCIParser.Chip.Desfire;
using CCIParser.Chip.IClass;
using CCIParser.Chip.Plus;
using CCIParser.Chip.ProxCard;
using CCIParser.Chip.UhfGen2;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BadgeMaker.Configuration
{
	public class CCIInfo
	{
		public CCIInfo(long id, DateTime updatedAt, string name, CCIType cciType, IEnumerable<DataBinding> bindings)
		{
			ID = id;
			UpdatedAt = updatedAt;
			Name = name;
			CciType = cciType;
			// A null binding list gives an empty map. Two bindings with the same Name make
			// ToDictionary throw, so names must be unique.
			Bindings = new ReadOnlyDictionary<string, DataBinding>(bindings?.ToDictionary(binding => binding.Name, binding => binding) ?? new Dictionary<string, DataBinding>());
		}

		public long ID { get; internal set; }
		public DateTime UpdatedAt { get; }
		public string Name { get; }
		public CCIType CciType { get; }

		/// <summary>
		/// Mapping from data source names (which are also improperly called data binding names) to data bindings.
		/// </summary>
		public IReadOnlyDictionary<string, DataBinding> Bindings { get; private set; }

		public static CCIType GetCciType(IEncodingInstructions encodingInstructions)
		{
			switch (encodingInstructions)
			{
				case MifareClassicInstructions _:
					return CCIType.MifareClassic;
				case MifarePlusInstructions _:
					return CCIType.MifarePlus;
				case MifareDesfireInstructions _:
					return CCIType.MifareDesfire;
				case UhfGen2Instructions _:
					return CCIType.UhfGen2;
				case IClassInstructions _:
					return CCIType.IClass;
				case Hitag2Instructions _:
					return CCIType.Hitag2;
				case ProxCardInstructions _:
					return CCIType.ProxCard;
				default:
					// Reached for any unlisted instruction class and for null; for null the
					// message simply lacks a type name.
					throw new NotSupportedException("Unknown CCI type: " + encodingInstructions?.GetType().Name + ".");
			}
		}
	}
}
