namespace Garravel.PseudoRandomNumberGenerators
{
	/// <summary>
	/// A quick generator of bytes: two seed bytes always give the same sequence (xorshift on 16 bits).
	/// </summary>
	public class FastRandomByte
	{
		private ushort state;

		public FastRandomByte(byte seed1, byte seed2)
		{
			state = (ushort)(seed1 << 8 | seed2);
			if (state == 0)
				state = 0xACE1;
		}

		public byte GetNext()
		{
			state ^= (ushort)(state << 7);
			state ^= (ushort)(state >> 9);
			state ^= (ushort)(state << 8);
			return (byte)(state ^ state >> 8);
		}
	}
}
