namespace BRABEVIO.Objects
{
	/// <summary>
	/// Hashes of text, such as the stored password hash.
	/// </summary>
	public sealed class Hash
	{
		private Hash()
		{
		}

		/// <summary>
		/// P. J. Weinberger's hash: each character is shifted in four bits at a time, and the top
		/// four bits are folded back into the low bits.
		/// </summary>
		public static int HashPJW(string text)
		{
			uint hash = 0;
			foreach (char c in text)
			{
				hash = (hash << 4) + c;
				uint high = hash & 0xF0000000;
				if (high != 0)
				{
					hash = (hash ^ (high >> 24)) & ~high;
				}
			}
			return (int)hash;
		}
	}
}
