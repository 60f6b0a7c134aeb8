/*
 * Flags for the changed parts of a project configuration; each part owns one bit, so parts combine
 * with OR.
 */
using System;

namespace BadgeMaker.Configuration
{
	[Flags]
	public enum ConfigurationChangeType
	{
		None = 0,
		DataSources = 0x001,
		ImageSources = 0x002,
		BiometricSettings = 0x004,
		ViewConfiguration = 0x008,
		Triggers = 0x010,
		EncodingSettings = 0x020,
		StandAloneEncoding = 0x040,
		CardDesigns = 0x080,
		DigitalIdSettings = 0x100,
		StatusCheckSettings = 0x200,
	}
}
