/*
 * Static helpers for hex conversion, random digit passwords, searching and slicing StringBuilder
 * text, comparing files by SHA-256, closing streams and sockets and stopping threads while
 * ignoring errors, finding free drive space, and formatting arrays and dictionaries for logs. The
 * class is abstract and keeps one piece of shared state: the random number generator used for
 * passwords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Threading;
using System.Net.Sockets;

namespace CALSARIX {
	public abstract class Utils {
		private static RandomNumberGenerator random = RandomNumberGenerator.Create();

		public static string BytesToHexString(byte[] bytes) {
			return BytesToHexString(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Offset and len must stay inside the array. Each byte becomes two lowercase digits, so
		/// {0x0A, 0xFF} gives "0aff".
		/// </summary>
		public static string BytesToHexString(byte [] bytes, int offset, int len) {
			StringBuilder buffer = new StringBuilder();

			for (int i = offset; i < offset + len; i++) {
				byte b = bytes[i];
				
				buffer.Append(ToHexString(b));
			}
			return buffer.ToString();
		}

		public static string ToHexString(byte b) {
			string[] map = { "0", "1", "2", "3", "4", "5", "6",
				"7", "8", "9", "a", "b", "c", "d", "e", "f" };

			// The high nibble comes first: 0xAB gives map[10] + map[11], which is "ab".
			return map[(b >> 4) & 0xf] + map[b & 0xf];
		}

		public static object ToHexString(char ch) {
			short s = (short)ch;
			byte b = (byte)(s >> 8);
			byte lb = (byte)(s & 0xff);
			if (b == 0) {
				return ToHexString(lb);
			} else {
				return 'u' + ToHexString(b) + ToHexString(lb);
			}
		}

		/// <summary>
		/// Reads pairs of hex digits in either case, so "0aff" gives {0x0A, 0xFF}. An odd final
		/// character is ignored, and a non-hex digit makes Convert.ToInt32 throw FormatException.
		/// </summary>
		public static byte[] HexStringToBytes(string str) {
			byte[] buf = new byte[str.Length / 2];
			int offset = 0;
			for (int i = 0; i < str.Length - 1; i += 2) {
				string s = "" + str[i];
				byte b = (byte)(Convert.ToInt32(s, 16) << 4 | (Convert.ToInt32(str[i + 1] + "", 16) & 0xf));

				buf[offset++] = b;
			}
			return buf;
		}

		/**
		 * Generate a random number password.
		 */
		public static string GenerateRandomNumberPassword(int count) {
			StringBuilder password = new StringBuilder();
			byte[] value = new byte[1];
			for (int i = 0; i < count; i++) {
				// Bytes of 250 to 255 are redrawn so that 0 to 249 remain, which gives each digit
				// 0 to 9 exactly 25 values and equal odds.
				do {
					random.GetBytes(value);
				} while (value[0] >= 250);
				password.Append(value[0] % 10);
			}
			return password.ToString();
		}

		/// <summary>
		/// Ordinal character search starting at offset; for example, "abcabc" with offset 1 and
		/// pattern "ca" gives 2. It returns -1 when there is no match or the pattern is longer than
		/// the buffer, and a negative offset throws InvalidOperationException.
		/// </summary>
		public static int IndexOf(StringBuilder buf, int offset, string pattern) {
			if (pattern.Length > buf.Length) {
				return -1;
			} else if (offset < 0) {
				throw new System.InvalidOperationException();
			}
			for (int i = offset; i <= buf.Length - pattern.Length; i++) {
				if (buf[i] == pattern[0]) {
					bool found = true;
					for (int j = i; j < i + pattern.Length; j++) {

						if (buf[j] != pattern[j - i]) {
							found = false;
							break;
						}
					}

					if (found) {
						return i;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Copies count characters starting at offset into a new string.
		/// </summary>
		public static string Substring(StringBuilder text, int offset, int count) {
			char[] chs = new char[count];
			text.CopyTo(offset, chs, 0, count);
			return new string(chs);
		}

		/// <summary>
		/// Ordinal comparison: lengths must match and every character must be identical.
		/// </summary>
		public static bool Equals(string str1, StringBuilder str2) {
			if (str1.Length != str2.Length) {
				return false;
			}
			for (int i = 0; i < str1.Length; i++) {
				if (str1[i] != str2[i]) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns null, not an empty string, when offset is at or beyond the end; a buffer of
		/// length 5 with offset 5 gives null.
		/// </summary>
		public static string Substring(StringBuilder text, int offset) {
			if (offset >= text.Length) {
				return null;
			} else {
				return Substring(text, offset, text.Length - offset);
			}
		}

		/// <summary>
		/// Files match when their SHA-256 hex digests are equal, so each file is read in full.
		/// </summary>
		public static bool CompareFiles(string file1, string file2) {
			string hash1 = Utils.ComputeHash(file1);
			string hash2 = Utils.ComputeHash(file2);
			return hash1.Equals(hash2);
		}

		public static string ComputeHash(string fileName) {
			// FileShare.ReadWrite lets the hash be taken while another process holds the file open
			// for writing.
			FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			HashAlgorithm sha256 = SHA256.Create();
			byte[] hash = sha256.ComputeHash(stream);
			stream.Close();
			StringBuilder st = new StringBuilder();
			for (int i = 0; i < hash.Length; i++) {
				st.Append(hash[i].ToString("x2"));
			}
			return st.ToString();
		}

		public static void SafeClose(Stream st) {
			if (st != null) {
				try {
					st.Close();
				} catch (Exception) {
					// ignore
				}
			}
		}

		public static void SafeClose(Socket s) {
			if (s != null) {
				try {
					s.Close();
				} catch (Exception) {
					// ignore
				}
			}
		}

		/// <summary>
		/// Aborts the thread and then waits at most 500 ms, so the thread may still be running on
		/// return; all exceptions are swallowed.
		/// </summary>
		public static void SafeStopThread(Thread thread) {
			if (thread != null) {
				try {
					thread.Abort();
					thread.Join(500);
				} catch (Exception) {
					// ignore
				}
			}
		}

		/// <summary>
		/// Compares the path's root with each drive's root directory without regard to case, so
		/// "C:\data" matches a drive "c:\". Drives that are not ready, CD-ROM drives and those with
		/// no root directory are skipped. It returns -1 when nothing matches.
		/// </summary>
		public static long GetFreeSpace(string path) {
			String pathRoot = System.IO.Path.GetPathRoot(path).ToLower();
			DriveInfo[] drives = DriveInfo.GetDrives();
			foreach (DriveInfo drive in drives) {
				if (drive.IsReady && (drive.DriveType != DriveType.CDRom) && (drive.DriveType != DriveType.NoRootDirectory) && 
					(drive.RootDirectory.Name.ToLower().Equals(pathRoot))) {
						return drive.TotalFreeSpace;
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns the same array when the lengths are equal, otherwise a copy of the first len
		/// bytes. Because Array.Copy cannot copy more than the source holds, len must not exceed
		/// the array length.
		/// </summary>
		internal static byte[] TruncateArray(byte[] array, int len) {
			if (array.Length == len) {
				return array;
			}
			byte[] newArray = new byte[len];
			Array.Copy(array, newArray, len);
			return newArray;
		}

		/// <summary>
		/// Opens the file and closes it at once. Only IOException, which includes file not found,
		/// and UnauthorizedAccessException become false; any other exception propagates.
		/// </summary>
		internal static bool CanReadFile(string file) {
			try {
				using (FileStream st = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
					return true;
				}
			} catch (IOException) {
				return false;
			} catch (UnauthorizedAccessException) {
				return false;
			}
		}

		/// <summary>
		/// Formats as "[1, 2, 3]", and a null array gives "null".
		/// </summary>
		internal static string PrintArray<K>(K[] arr) {
			if (arr == null) {
				return "null";
			}
			StringBuilder s = new StringBuilder();
			s.Append("[");
			int i = 0;
			foreach (K ss in arr) {
				if (i != 0) {
					s.Append(", ");
				}
				s.Append(ss);
				i++;
			}
			s.Append("]");
			return s.ToString();
		}

		/// <summary>
		/// Formats as "[a=1, b=2]" in the dictionary's enumeration order, and a null dictionary
		/// gives "null".
		/// </summary>
		internal static string PrintDictionary<K, V>(Dictionary<K, V> dict) {
			if (dict == null) {
				return "null";
			}
			StringBuilder s = new StringBuilder();
			s.Append("[");
			int i = 0;
			foreach (K ss in dict.Keys) {
				if (i != 0) {
					s.Append(", ");
				}
				s.Append(ss.ToString()).Append("=").Append(dict[ss]);
				i++;
			}
			s.Append("]");
			return s.ToString();
		}
	}
}
