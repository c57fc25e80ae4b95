/*
 * Formats byte counts for display by dividing by 1024 until the value drops below 1024, then
 * printing two decimals and a unit. Also left-pads strings to a width.
 */
using System;
using System.Linq;
using System.Text;

namespace BRINONOR
{
	#region SizeUtils
	internal class SizeUtils
	{
		#region PrintSize
		private static readonly string[] SIZES = new string[] { "b", "Kb", "Mb", "Gb", "Tb" };
		internal static string PrintSize(long size)
		{
			int index;
			double d = Size(size,out index);
			return SizeUtils.PrintRound(d) + " " + SIZES[index];
		}
		internal static string PrintSize(long size,long max)
		{
			return PrintSize(size) + "/" + PrintSize(max);
		}
		#endregion

		#region Round
		public static string PrintRound(double v)
		{
			// print rounded value
			string str =""+System.Math.Round(v,2);
			string sep = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
			int p = str.IndexOf(sep);
			
			if (p<0)
				return str + sep + "00";

			// Pads to exactly two decimals. For "1.5" there is one digit after the separator, so
			// 2-1=1 zero is added, giving "1.50"; 1536 bytes therefore prints "1.50 Kb".
			for (int i=2-(str.Length - p - 1);i>0;i--)
			{
				str = str + "0";
			}
			return str;
		}
		#endregion

		#region AddSpaces
		internal static string AddSpaces(string str,int nChars)
		{
			// A width of -1, or a string already that long, is returned unchanged; otherwise
			// spaces go on the left, so "42" at width 5 becomes "   42".
			if (nChars!=-1 && str.Length<nChars)
			{
				StringBuilder sb = new StringBuilder();
				for (int i=str.Length;i<nChars;i++)
				{
					sb.Append(' ');
				}
				str = sb.ToString()+str;
			}
			return str;
		}
		#endregion

		#region Size
		private static double Size(long size,out int index)
		{
			double s = (double)size;
			int i=0;
			foreach (string unit in SIZES)
			{
				if (s<1024)
					break;
				s /= 1024;
				i++;
			}
			index = i;
			return s;
		}
		#endregion
	}
	#endregion
}
