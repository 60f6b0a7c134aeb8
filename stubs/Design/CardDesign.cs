// Stand-in for the maker's card-design library (Design): the parsed card design, as CardDesignParser reads it from the
// .scd format this stand-in defines. Not the maker's design model; it holds what the product reads and the renderer draws.
using System.Collections.Generic;
using System.Drawing;

namespace Design
{
	public enum Orientation
	{
		Portrait,
		Landscape
	}

	public enum LayerType
	{
		Static,
		FixedLayout
	}

	public enum ReferenceType
	{
		Image,
		SVG
	}

	public enum BiometricImageType
	{
		PassportPhoto,
		Fingerprint
	}

	public class CardDesign
	{
		public string Name { get; internal set; }
		/// <summary>Card size in 96-DPI units, portrait; a landscape side swaps them.</summary>
		public float CardWidth { get; internal set; }
		public float CardHeight { get; internal set; }
		public bool IsSingleSided { get; internal set; }
		public bool HasMagstripe { get; internal set; }
		public CardDesignDocument FrontDocument { get; internal set; }
		public CardDesignDocument BackDocument { get; internal set; }
		public DigitalIDComponent DigitalID { get; internal set; }
		public WalletPass WalletPass { get; internal set; }
		/// <summary>Every dynamic field of the sides, the digital-ID document and the wallet pass.</summary>
		public IEnumerable<DynamicField> DynamicFields { get; internal set; }
	}

	/// <summary>One side of the card.</summary>
	public class CardDesignDocument
	{
		public Orientation Orientation { get; internal set; }
		public IEnumerable<DesignLayer> Layers { get; internal set; }
	}

	public class DesignLayer
	{
		public LayerType Type { get; internal set; }
		public IEnumerable<DesignElement> Elements { get; internal set; }
	}

	public abstract class DesignElement
	{
		/// <summary>In 96-DPI units on the side as oriented.</summary>
		public RectangleF Bounds { get; internal set; }
	}

	public class DynamicField : DesignElement
	{
		public string Name { get; internal set; }
		public string DataFieldName { get; internal set; }
	}

	public class BiometricImageElement : DesignElement
	{
		public BiometricImageType ImageType { get; internal set; }
	}

	public class DigitalIDComponent
	{
		public DigitalIDDocument Document { get; internal set; }
	}

	public class DigitalIDDocument
	{
		public bool HasReference { get; internal set; }
		public ReferenceType ReferenceType { get; internal set; }
		/// <summary>Drawn over the front side on the first digital-ID page.</summary>
		public IEnumerable<DesignElement> Elements { get; internal set; }
	}

	public class WalletPass
	{
		public string PassTypeIdentifier { get; internal set; }
		public string OrganizationName { get; internal set; }
		public string Description { get; internal set; }
		public IEnumerable<DynamicField> Fields { get; internal set; }
	}
}
