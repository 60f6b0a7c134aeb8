/*
 * Gathers a project's configuration into one object whose constructor copies each sequence into an
 * array and derives the trigger lookup, the primary table and the person record layout once.
 * GetLinkedTables walks table links through ParentLinkColumn, and the other lookups scan the
 * stored arrays and return the first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BadgeMaker.Configuration
{
	public class ProjectConfiguration
	{
		/// <summary>
		/// A null sequence argument makes ToArray throw; the single-object arguments are stored as
		/// given, null included.
		/// </summary>
		public ProjectConfiguration(string name, Guid projectID, IEnumerable<DataSourceConfiguration> dataSources, IEnumerable<ImageSourceConfiguration> imageSources, IEnumerable<Trigger> triggers, IEnumerable<CardDesignInfo> cardDesigns, CardDesignLinkConfiguration cardDesignLinkConfiguration, IEnumerable<CCIInfo> ccis, StandAloneEncodingConfiguration standAloneEncodingConfiguration, DetailViewConfiguration detailViewConfiguration, GalleryViewConfiguration galleryViewConfiguration, BiometricSettings biometricSettings, DigitalIdConfiguration digitalIdConfiguration, StatusCheckConfiguration statusCheckConfiguration)
		{
			Name = name;
			ProjectID = projectID;
			DataSources = dataSources.ToArray();
			ImageSources = imageSources.ToArray();
			var triggerArray = triggers.ToArray();
			// The triggers are read once into an array and then split by condition. A condition
			// that no trigger uses maps to an empty array, and a trigger whose condition is not a
			// declared value falls under no key.
			Triggers = Enum.GetValues(typeof(TriggerCondition)).Cast<TriggerCondition>()
				.ToDictionary(condition => condition, condition => triggerArray.Where(trigger => trigger.Condition == condition).ToArray());
			CardDesigns = cardDesigns.ToArray();
			CardDesignLinkConfiguration = cardDesignLinkConfiguration;
			CCIs = ccis.ToArray();
			StandAloneEncodingConfiguration = standAloneEncodingConfiguration;
			DetailViewConfiguration = detailViewConfiguration;
			GalleryViewConfiguration = galleryViewConfiguration;
			BiometricSettings = biometricSettings;
			DigitalIdConfiguration = digitalIdConfiguration;
			StatusCheckConfiguration = statusCheckConfiguration;
			// Tables are searched in data-source order, then table order; the result is null when
			// no table is primary.
			PrimaryTable = DataSources.SelectMany(dataSource => dataSource.Tables).FirstOrDefault(table => table.IsPrimary);
			// Columns enter in that same order, data source by data source.
			PersonRecordDefinition = new PersonRecordDefinition(DataSources.SelectMany(dataSource => dataSource.Tables).SelectMany(table => table.Columns));
		}

		public string Name { get; }
		public Guid ProjectID { get; }
		public IEnumerable<DataSourceConfiguration> DataSources { get; }
		public IEnumerable<ImageSourceConfiguration> ImageSources { get; }

		/// <summary>
		/// The triggers by condition; every condition is a key, in declaration order.
		/// </summary>
		public IReadOnlyDictionary<TriggerCondition, Trigger[]> Triggers { get; }

		public IEnumerable<CardDesignInfo> CardDesigns { get; }
		public CardDesignLinkConfiguration CardDesignLinkConfiguration { get; }
		public IEnumerable<CCIInfo> CCIs { get; }
		public StandAloneEncodingConfiguration StandAloneEncodingConfiguration { get; }
		public DetailViewConfiguration DetailViewConfiguration { get; }
		public GalleryViewConfiguration GalleryViewConfiguration { get; }
		public BiometricSettings BiometricSettings { get; }
		public DigitalIdConfiguration DigitalIdConfiguration { get; }
		public StatusCheckConfiguration StatusCheckConfiguration { get; }

		/// <summary>
		/// The table whose rows are the person records.
		/// </summary>
		public TableConfiguration PrimaryTable { get; }

		/// <summary>
		/// The layout of a person record: every column of every table.
		/// </summary>
		public PersonRecordDefinition PersonRecordDefinition { get; }

		/// <summary>
		/// The person table of the local project database.
		/// </summary>
		public TableConfiguration GetLocalTableConfiguration()
		{
			// Returns null when no data source is LocalProject; First throws if that source has no
			// tables.
			return DataSources.FirstOrDefault(dataSource => dataSource.DatabaseType == DatabaseType.LocalProject)?.Tables.First();
		}

		/// <summary>
		/// The tables that link to the parent table, and with recursive, the tables that link to those.
		/// </summary>
		public IEnumerable<TableConfiguration> GetLinkedTables(TableConfiguration parentTable, bool recursive)
		{
			// A table is a child when its ParentLinkColumn belongs to parentTable itself, compared
			// by reference.
			var linkedTables = DataSources
				.SelectMany(dataSource => dataSource.Tables)
				.Where(table => table.ParentLinkColumn != null && table.ParentLinkColumn.Table == parentTable)
				.ToArray();
			// Depth-first: each child comes before its own descendants, and they come before the
			// next child. If A has children B and C, and D sits under B, the result is B, D, C.
			// SelectMany defers the recursion until the result is enumerated, and a cycle of links
			// recurses without end.
			return recursive
				? linkedTables.SelectMany(table => new[] { table }.Concat(GetLinkedTables(table, true)))
				: linkedTables;
		}

		public ImageSourceConfiguration GetImageSourceConfiguration(BiometricImageType imageType)
		{
			return ImageSources.FirstOrDefault(imageSource => imageSource.ImageType == imageType);
		}

		public CardDesignInfo GetCardDesignInfo(long? cardDesignID)
		{
			return CardDesigns.FirstOrDefault(cardDesign => cardDesign.ID == cardDesignID);
		}

		public StatusCheckTemplateConfiguration GetStatusCheckTemplateConfiguration(long templateID)
		{
			// Requires StatusCheckConfiguration to be set, because it is dereferenced without a
			// null check.
			return StatusCheckConfiguration.TemplateConfigurations.FirstOrDefault(template => template.ID == templateID);
		}

		/// <summary>
		/// The status check template of the card design, or null.
		/// </summary>
		public StatusCheckTemplateConfiguration GetStatusCheckTemplateConfigurationForDesignID(long? cardDesignID)
		{
			// A missing design and a design with no template both give null here, so
			// StatusCheckConfiguration is read only when a template ID is found.
			var templateID = GetCardDesignInfo(cardDesignID)?.StatusCheckTemplateID;
			return templateID != null ? GetStatusCheckTemplateConfiguration(templateID.Value) : null;
		}
	}
}
