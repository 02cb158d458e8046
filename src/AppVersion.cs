using System;

namespace Obromex.PicasaUploader
{
	internal class AppVersion : IComparable
	{
		private const int PARTS_COUNT = 4;
		private int[] parts;

		/// <summary>
		/// Needs exactly four dot-separated integers; "1.2.3" or a non-numeric part throws.
		/// </summary>
		public AppVersion(string version)
		{
			parts = new int[PARTS_COUNT];
			string[] partsStr = version.Split('.');

			if (partsStr.Length != PARTS_COUNT)
			{
				throw new Exception("Bad version.");
			}

			for (int i = 0; i < PARTS_COUNT; i++)
			{
				if (!Int32.TryParse(partsStr[i], out parts[i]))
				{
					throw new Exception("Bad version.");
				}
			}

		}

		public AppVersion(int a, int b, int c, int d)
		{
			parts = new int[PARTS_COUNT];
			parts[0] = a;
			parts[1] = b;
			parts[2] = c;
			parts[3] = d;
		}

		public override string ToString()
		{
			return String.Format("{0}.{1}.{2}.{3}", parts[0], parts[1], parts[2], parts[3]);
		}

		/// <summary>
		/// Null or any other type throws.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (!(obj is AppVersion)) throw new Exception("Can't compare AppVersion with instance of other class.");

			AppVersion ver = (AppVersion)obj;

			for (int i = 0; i < PARTS_COUNT; i++)
			{
				int part = parts[i].CompareTo(ver.parts[i]);
				if (part != 0)
					return part;
			}

			return 0;
		}
	}
}
