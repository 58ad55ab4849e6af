/*
 * Maps an int patient number to a long and back with a 37-round cipher over two 32-bit words. The
 * 128-bit key comes from KeySeed, with each word shifted left 7 bits and XORed with a fixed
 * constant. The encrypted block is packed as block[1] in the high 32 bits and block[0] in the low
 * 32 bits, and decryption splits it the same way.
 */
using System;

namespace DBExtensions
{
	public class Code
	{
		// Placeholder key material; the deployment supplies its own values.
		private static readonly uint[] KeySeed = new uint[]
		{
			0x00000001U,
			0x00000002U,
			0x00000003U,
			0x00000004U
		};

		public static long EncryptPatientNumber(int patnr)
		{
			uint number = (uint)patnr;
			uint[] key = (uint[])Code.KeySeed.Clone();
			// The second word is the number times 113 with uint wrap-around; decryption returns
			// only the first word.
			uint[] block = new uint[]
			{
				number,
				number * 113U
			};
			for (int i = 0; i < 4; i++)
			{
				key[i] = (key[i] << 7 ^ 2125185601U);
			}
			Code.EncryptBlock(block, key);
			return (long)((ulong)block[1] << 32 | block[0]);
		}

		public static int DecryptPatientNumber(long patnr64)
		{
			uint[] key = (uint[])Code.KeySeed.Clone();
			uint[] block = new uint[2];
			for (int i = 0; i < 4; i++)
			{
				key[i] = (key[i] << 7 ^ 2125185601U);
			}
			block[0] = (uint)(patnr64 & 4294967295L);
			block[1] = (uint)(patnr64 >> 32 & 4294967295L);
			Code.DecryptBlock(block, key);
			return (int)block[0];
		}

		private static void EncryptBlock(uint[] v, uint[] k)
		{
			uint delta = 2654435769U;
			int rounds = 37;
			uint v0 = v[0];
			uint v1 = v[1];
			uint sum = 0U;
			for (int i = 0; i < rounds; i++)
			{
				v0 += (v1 << 4 ^ v1 >> 5) + v1 ^ sum + k[(int)sum & 3];
				sum += delta;
				v1 += (v0 << 4 ^ v0 >> 5) + v0 ^ sum + k[(int)(sum >> 11 & 3U)];
			}
			v[0] = v0;
			v[1] = v1;
		}

		private static void DecryptBlock(uint[] v, uint[] k)
		{
			uint delta = 2654435769U;
			int rounds = 37;
			uint v0 = v[0];
			uint v1 = v[1];
			// Starts sum at its value after all rounds (delta times 37, wrapping), so the rounds
			// run in reverse and undo the encryption.
			uint sum = delta * (uint)rounds;
			for (int i = 0; i < rounds; i++)
			{
				v1 -= (v0 << 4 ^ v0 >> 5) + v0 ^ sum + k[(int)(sum >> 11 & 3U)];
				sum -= delta;
				v0 -= (v1 << 4 ^ v1 >> 5) + v1 ^ sum + k[(int)sum & 3];
			}
			v[0] = v0;
			v[1] = v1;
		}

		public static bool proverka(int tagescode)
		{
			// Uses integer division: on day 15, a Wednesday (DayOfWeek 3), this gives 15/7 - 3 +
			// 15 = 2 - 3 + 15 = 14.
			long num = (long)DateTime.Now.Day / 7L - (long)((int)DateTime.Now.DayOfWeek) + (long)DateTime.Now.Day;
			bool flag = (long)tagescode == num;
			return flag;
		}
	}
}
