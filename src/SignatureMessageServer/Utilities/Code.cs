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
			uint num = (uint)patnr;
			uint[] array = (uint[])Code.KeySeed.Clone();
			uint[] array2 = new uint[]
			{
				num,
				num * 113U
			};
			for (int i = 0; i < 4; i++)
			{
				array[i] = (array[i] << 7 ^ 2125185601U);
			}
			Code.EncryptBlock(array2, array);
			long result = (long)((ulong)array2[1] << 32 | (ulong)array2[0]);
			return result;
		}

		public static int DecryptPatientNumber(long patnr64)
		{
			uint[] array = (uint[])Code.KeySeed.Clone();
			uint[] array2 = new uint[2];
			for (int i = 0; i < 4; i++)
			{
				array[i] = (array[i] << 7 ^ 2125185601U);
			}
			long num = patnr64;
			array2[0] = (uint)(num & 4294967295L);
			array2[1] = (uint)(num >> 32 & 4294967295L);
			Code.DecryptBlock(array2, array);
			return (int)array2[0];
		}

		private static void EncryptBlock(uint[] v, uint[] k)
		{
			uint num = 2654435769U;
			int num2 = 37;
			uint num3 = v[0];
			uint num4 = v[1];
			uint num5 = 0U;
			for (int i = 0; i < num2; i++)
			{
				num3 += (num4 << 4 ^ num4 >> 5) + num4 ^ num5 + k[(int)num5 & 3];
				num5 += num;
				num4 += (num3 << 4 ^ num3 >> 5) + num3 ^ num5 + k[(int)(num5 >> 11 & 3U)];
			}
			v[0] = num3;
			v[1] = num4;
		}

		private static void DecryptBlock(uint[] v, uint[] k)
		{
			uint num = 2654435769U;
			int num2 = 37;
			uint num3 = v[0];
			uint num4 = v[1];
			uint num5 = num * (uint)num2;
			for (int i = 0; i < num2; i++)
			{
				num4 -= (num3 << 4 ^ num3 >> 5) + num3 ^ num5 + k[(int)(num5 >> 11 & 3U)];
				num5 -= num;
				num3 -= (num4 << 4 ^ num4 >> 5) + num4 ^ num5 + k[(int)num5 & 3];
			}
			v[0] = num3;
			v[1] = num4;
		}

		public static bool proverka(int tagescode)
		{
			long num = (long)DateTime.Now.Day / 7L - (long)((int)DateTime.Now.DayOfWeek) + (long)DateTime.Now.Day;
			bool flag = (long)tagescode == num;
			return flag;
		}
	}
}
