/*
 * Runs regular expressions over text and gathers the matches into DataTables, and also strips
 * markup from HTML. Both GetMatchStrings overloads apply each non-empty pattern in turn and add
 * one row per match holding its position, pattern and matched text. They then return a new table
 * sorted by match position, so rows from different patterns interleave. The three-argument form
 * also copies named groups into columns of the same names and records in a flag column which group
 * captured text. RemoveHtmlTag hands the tag removal to RemoveMatchString and then cleans up what
 * is left.
 */
using System;
using System.Text.RegularExpressions;
using System.Data;

namespace Bamboo.ClientLib
{
	public class Patterns
	{
		public Patterns()
		{
		}

        /// <summary>
        /// Because the character run is greedy, a match extends to the last "jpg" or "png" before a
        /// character outside the set, such as a space.
        /// </summary>
        public static readonly string ImgUrl = @"http://([a-z0-9/\-_+=.~!%@?#%&;:$\\()|]+)(jpg|png)";
	}

	/// <summary>
	/// 匹配项操作
	/// </summary>
	public class MatchHelper
	{
		/// <summary>
		/// 获取匹配的字符串列表，返回DataTable
		/// </summary>
		/// <param name="strInput">输入字符串</param>
		/// <param name="patterns">匹配内容</param>
		/// <param name="groupNames">需要返回的组名列表</param>
		/// <returns></returns>
		public static DataTable GetMatchStrings(string strInput, string[] patterns, string[] groupNames)
		{
			DataTable dt = new DataTable("patternResult");

			dt.Columns.Add(new DataColumn("index", typeof(int)));
			dt.Columns.Add(new DataColumn("pattern", typeof(string)));
			dt.Columns.Add(new DataColumn("result", typeof(string)));
			// The flag column is added only when group names are given, so the flag assignment
			// below always has a column to write to.
			if (groupNames.Length > 0)
			{
				dt.Columns.Add(new DataColumn("flag", typeof(string)));
			}

			foreach (string s in groupNames)
			{
				if (s.Trim() != string.Empty)
				{
					// Blank names are skipped. A repeated name, or one equal to an existing column
					// such as "index", makes Columns.Add throw.
					dt.Columns.Add(new DataColumn(s, typeof(string)));
				}
			}
			foreach (string pattern in patterns)
			{
				if (pattern != string.Empty)
				{
					// IgnorePatternWhitespace makes unescaped spaces in a pattern ignored and lets
					// # start a comment, so literal spaces must be escaped. A new compiled regex
					// is built on every call.
					Regex r = new Regex(pattern, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

					// Matches are found left to right without overlap, with NextMatch resuming
					// after the previous match.
					for (Match m = r.Match(strInput); m.Success; m = m.NextMatch())
					{
						GroupCollection groups = m.Groups;
						DataRow row = dt.NewRow();
						row["index"] = m.Index;
						row["pattern"] = pattern;
						row["result"] = m.ToString();
						foreach (string groupName in groupNames)
						{
							if (groupName.Trim() != string.Empty)
							{
								// A name the pattern does not define yields an unsuccessful group
								// whose text is empty, so the column gets "".
								row[groupName] = groups[groupName].ToString();
								if (groups[groupName].ToString() != string.Empty)
								{
									// The flag holds the last listed group name with non-empty
									// text, or stays DBNull if none captured text. Example: names
									// {"a","b"} with only "a" matching give the flag "a".
									row["flag"] = groupName;
								}
							}
						}
						dt.Rows.Add(row);
					}
				}
			}
			// Sorting the view and copying it with ToTable gives a new table ordered by position:
			// a match at 3 from the second pattern comes before a match at 10 from the first.
			dt.DefaultView.Sort = "index asc";
			dt = dt.DefaultView.ToTable();
			return dt;
		}

		/// <summary>
		/// 获取匹配的字符串列表，返回DataTable
		/// </summary>
		/// <param name="strInput">输入字符串</param>
		/// <param name="patterns">匹配内容</param>
		/// <returns></returns>
		public static DataTable GetMatchStrings(string strInput, string[] patterns)
		{
			DataTable dt = new DataTable("patternResult");

			dt.Columns.Add(new DataColumn("index", typeof(int)));
			dt.Columns.Add(new DataColumn("pattern", typeof(string)));
			dt.Columns.Add(new DataColumn("result", typeof(string)));

			foreach (string pattern in patterns)
			{
				if (pattern != string.Empty)
				{
					Regex r = new Regex(pattern, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

					for (Match m = r.Match(strInput); m.Success; m = m.NextMatch())
					{
						DataRow row = dt.NewRow();
						row["index"] = m.Index;
						row["pattern"] = pattern;
						row["result"] = m.ToString();
						dt.Rows.Add(row);
					}
				}
			}
			dt.DefaultView.Sort = "index asc";
			dt = dt.DefaultView.ToTable();
			return dt;
		}

        /// <summary>
        /// 删除Html中的所有元素
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns></returns>
        public static string RemoveHtmlTag(string strInput)
        {
            // The lazy pattern removes each tag, including tags spanning lines. Unpaired angle
            // brackets are then removed, and spaces, CR and LF are trimmed from the ends. Example:
            // "<p>a</p>\n" becomes "a".
            return RemoveMatchString(strInput, "<(.|\n)+?>", "").Replace("<", "").Replace(">", "").Trim(new char[]{' ', '\r', '\n'});
        }

        /// <summary>
        /// 将匹配中的字符全部替换
        /// </summary>
        /// <param name="strInput"></param>
        /// <param name="pattern"></param>
        /// <param name="replacement"></param>
        /// <returns></returns>
        private static string RemoveMatchString(string strInput, string pattern, string replacement)
        {
            Regex r = new Regex(pattern, RegexOptions.Multiline | RegexOptions.Compiled);
            return r.Replace(strInput, replacement);
        }
	}
}
