/*
 * Immutable value holders for biometric capture options. BiometricSettings pairs two enable flags
 * with one AspectRatio for passport photos and one for signatures. Both classes compare by value,
 * so equal settings can be detected. An AspectRatio either carries a horizontal and a vertical
 * extent or, through its parameterless constructor, marks a custom ratio.
 */
using BadgeMakerShared.Util;
using System;

namespace BadgeMaker.Configuration
{
	public class BiometricSettings
	{
		public BiometricSettings(bool signaturesEnabled, bool passportPhotosEnabled, AspectRatio passportPhotoAspectRatio, AspectRatio signatureAspectRatio)
		{
			SignaturesEnabled = signaturesEnabled;
			PassportPhotosEnabled = passportPhotosEnabled;
			// A null ratio falls back to 3:4 for photos and 5:1 for signatures. Neither ratio
			// property is ever null, so Equals can call them without null checks.
			PassportPhotoAspectRatio = passportPhotoAspectRatio ?? new AspectRatio(3.0, 4.0);
			SignatureAspectRatio = signatureAspectRatio ?? new AspectRatio(5.0, 1.0);
		}

		public bool SignaturesEnabled { get; private set; }
		public bool PassportPhotosEnabled { get; private set; }
		public AspectRatio PassportPhotoAspectRatio { get; private set; }
		public AspectRatio SignatureAspectRatio { get; private set; }

		public override bool Equals(object obj)
		{
			if (!(obj is BiometricSettings o))
				return false;

			return SignaturesEnabled == o.SignaturesEnabled &&
				PassportPhotosEnabled == o.PassportPhotosEnabled &&
				PassportPhotoAspectRatio.Equals(o.PassportPhotoAspectRatio) &&
				SignatureAspectRatio.Equals(o.SignatureAspectRatio);
		}

		public override int GetHashCode()
		{
			return HashUtil.CreateHashCode(SignaturesEnabled, PassportPhotosEnabled, PassportPhotoAspectRatio, SignatureAspectRatio);
		}
	}

	public class AspectRatio
	{
		public AspectRatio(double horizontal, double vertical)
		{
			Horizontal = horizontal;
			Vertical = vertical;
			IsCustomRatio = false;
		}

		/// <summary>
		/// Leaves Horizontal and Vertical at 0, so Ratio for a custom ratio is 0.0 / 0.0, which is
		/// NaN.
		/// </summary>
		public AspectRatio()
		{
			IsCustomRatio = true;
		}

		public double Horizontal { get; private set; }

		public double Vertical { get; private set; }

		public bool IsCustomRatio { get; private set; }

		public double Ratio => Horizontal / Vertical;

		public override bool Equals(object obj)
		{
			if (!(obj is AspectRatio o))
				return false;

			return Horizontal == o.Horizontal &&
				Vertical == o.Vertical &&
				IsCustomRatio == o.IsCustomRatio;
		}

		public override int GetHashCode()
		{
			return HashUtil.CreateHashCode(Horizontal, Vertical, IsCustomRatio);
		}
	}
}
