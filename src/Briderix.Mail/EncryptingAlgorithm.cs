namespace Briderix.Mail
{
	/// <summary>
	/// Encrypting algoritihrm to use
	/// </summary>
	public enum EncryptingAlgorithm
	{
		/// <summary>
		/// Aes, 128 bit
		/// </summary>
		Aes128,

		/// <summary>
		/// Aes, 192 bit
		/// </summary>
		Aes192,

		/// <summary>
		/// Aes, 256 bit
		/// </summary>
		Aes256,

		/// <summary>
		/// Rc2 RSA Data Security Inc
		/// </summary>
		Rc2_40,

		/// <summary>
		/// Rc2 RSA Data Security Inc
		/// </summary>
		Rc2_64,

		/// <summary>
		/// Rc2 RSA Data Security Inc
		/// </summary>
		Rc2_128,

		/// <summary>
		/// Des Data Encryption Standard (DES) (DES) is a block cipher that uses shared secret encryption.
		/// </summary>
		Des,

		/// <summary>
		/// Triple DES
		/// </summary>
		TripleDes,

		/// <summary>
		/// Rc4 (default)
		/// </summary>
		Rc4
	}
}
