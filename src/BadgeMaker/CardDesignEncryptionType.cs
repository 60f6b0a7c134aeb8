/*
 * Enumerates two block ciphers, TDES and AES, as encryption choices.
 */
namespace BadgeMaker
{
	public enum CardDesignEncryptionType
	{
		TDES,
		AES,
	}
}
