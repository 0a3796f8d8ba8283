/*
 * A command-line text search. Main reads a file mask, search text and switches into static fields,
 * then calls DoFolder. DoFolder scans matching files, going into subfolders first when recursive.
 * It compares upper-cased lines with the upper-cased search text and prints each hit with its
 * surrounding context lines. Highlight and Original share one recorded console color so colored
 * output can be restored. Totals build up in static fields for the whole run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

namespace taltalor.mgrep
{
	class Program
	{
		static bool waitforkeypress = false;
		static bool recursive = false;
		static bool unique = false;
		static int minuslines = 1;
		static int pluslines = 1;

		static readonly string[] anim = new string[] { "-", @"\", "|", "/" };
		/// <summary>
		/// Zero-based line indexes already reported under -u, kept for the whole run across every
		/// file.
		/// </summary>
		static readonly List<int> uniquelines = new List<int>();
		static int totalmatches = 0;
		/// <summary>
		/// Status text last written, so the next folder can erase exactly that many characters.
		/// </summary>
		static string lastconsline = "";
		static string pathpart = "";

		static bool originalRecorded = false;
		static ConsoleColor original = ConsoleColor.White;
		/// <summary>
		/// Saves the console color on the first call only. If that color is already yellow, a
		/// yellow highlight becomes red so hits stay visible.
		/// </summary>
		static void Highlight(ConsoleColor to = ConsoleColor.Yellow)
		{
			if (!originalRecorded)
			{
				originalRecorded = true;
				original = Console.ForegroundColor;
			}

			if (original == ConsoleColor.Yellow && original == to)
				to = ConsoleColor.Red;

			Console.ForegroundColor = to;
		}

		static void Original()
		{
			Console.ForegroundColor = original;
		}
		/// <summary>
		/// Prints the line with only its first case-insensitive hit highlighted. The search text
		/// must already be upper-case. A Black baseColor prints the text before the hit in the
		/// original color.
		/// </summary>
		static void PrintMatch(string line, string search, ConsoleColor baseColor = ConsoleColor.Black)
		{
			int start = line.ToUpper().IndexOf(search);
			int count = search.Length;
			if (start > 0)
			{
				if (baseColor == ConsoleColor.Black)
					Original();
				else
					Highlight(baseColor);
				
				Console.Write(line.Substring(0, start));
			}
			Highlight();
			Console.Write(line.Substring(start, count));
			Original();
			if ((start + count) < line.Length)
				Console.WriteLine(line.Substring(start + count));
			else
				Console.WriteLine();

		}

		/// <summary>
		/// Returns the number of files opened in this folder and, with -r, all its subfolders. A
		/// failing subfolder prints its message and is skipped.
		/// </summary>
		static int DoFolder(string path, string mask, string findt)
		{
			int filecount = 0;
			if (recursive)
			{
				foreach (string d in Directory.GetDirectories(path))
				{
					try
					{
						filecount += DoFolder(d, mask, findt);
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex.Message);
					}
				}
			}

			string findtup = findt.ToUpper();
			int animat = 0;
			// Backspace over the old status, blank it with spaces, then backspace again so the
			// cursor returns to its start.
			string del = "".PadRight(lastconsline.Length, (char)0x08);
			string blnk = "".PadRight(lastconsline.Length, (char)0x20);
			Console.Write(del + blnk + del);
			// Shows the folder relative to the starting path. The starting folder itself gives
			// empty quotes, which are dropped, and long names are cut to 58 characters.
			string fpath = (" \"" + path.Replace(pathpart, "") + "\"");
			fpath = fpath == " \"\"" ? "" : fpath;
			if (fpath.Length > 58) fpath = fpath.Substring(0,58);
			lastconsline = ("mgrep scanning" + fpath + "...  ");
			Console.Write(lastconsline);
			string[] fnames = Directory.GetFiles(path, mask);
			foreach (string f in fnames)
			{
				try
				{
					Highlight();
					// The backspace overwrites the previous spinner character; animat wraps after
					// the fourth.
					Console.Write((char)0x08 + anim[animat++]);
					if (animat == anim.Length) animat = 0;
					Original();
					filecount++;
					string[] aLines = File.ReadAllLines(f);
					bool doescontain = false;
					int linenum = 0;
					int filenamepadlen = f.Length;
					foreach (string line in aLines)
					{
						linenum++;
						if (line.ToUpper().Contains(findtup))
						{
							totalmatches++;
							int linenum0 = linenum - 1;
							// With -u, a line index is printed only the first time it matches.
							if (!unique || !uniquelines.Contains(linenum0))
							{
								if (unique)
									uniquelines.Add(linenum0);
								if (!doescontain)
								{
									doescontain = true;
									// The file header shows the path with its hit highlighted, or
									// "path#line:" in white. The header's length sets the
									// separator width.
									if (f.ToUpper().Contains(findtup))
										PrintMatch(f, findtup, ConsoleColor.White);
									else
									{
										Highlight(ConsoleColor.White);
										string ps = f + "#" + linenum.ToString() + ":";
										filenamepadlen = ps.Length;
										// The backspace and space erase the spinner character
										// before the header goes on a new line.
										Console.WriteLine((char)0x08 + " \r\n" + ps);
										Original();
									}
								}

								int startline = (linenum0 - minuslines) > 0 ? (linenum0 - minuslines) : 0;
								int endline = ((linenum0 + pluslines) < aLines.Length) ? (linenum0 + pluslines) : (aLines.Length-1);
								for (int ln = startline; ln <= endline; ln++)
								{
									Highlight(ConsoleColor.White);
									Console.Write("#" + (ln + 1).ToString() + ": ");
									Original();
									string l = aLines[ln].TrimStart();
									if (l.ToUpper().Contains(findtup))
										PrintMatch(l, findtup);
									else
										Console.WriteLine(l);
								}
								Highlight(ConsoleColor.White);
								Console.WriteLine("".PadRight(filenamepadlen, '-'));
								Original();
							}
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
				finally
				{
					Original();
				}
			}
			return filecount;
		}

		static void Main(string[] args)
		{
			try
			{
				if (args.Length >= 2)
				{
					string mgrepfiles = args[0];
					string findtext = args[1];

					// switches
					for (int loop = 2; loop < args.Length; loop++)
					{
						switch (args[loop])
						{
							case "-w":
								waitforkeypress = true;
								break;
							case "-r":
								recursive = true;
								break;
							case "-u":
								unique = true;
								break;
						}

						// "-5" sets the lines before a hit and "+5" the lines after. "-w" fails to
						// parse and is ignored here. Negative values become 0.
						if (args[loop].StartsWith("-") && int.TryParse(args[loop].Substring(1), out int added))
							minuslines = added > 0 ? added : 0;
						if (args[loop].StartsWith("+") && int.TryParse(args[loop].Substring(1), out added))
							pluslines = added > 0 ? added : 0;
					}

					// For "C:\logs\*.txt" or "/logs/*.txt", the mask is "*.txt" and the path is "C:\logs\"
					// or "/logs/". A bare mask searches the current directory.
					string[] filepath = mgrepfiles.Split('\\', '/');
					string filemask = filepath[filepath.Length - 1];
					pathpart = mgrepfiles.Replace(filemask, "");
					if (pathpart == "")
						pathpart = Directory.GetCurrentDirectory();

					Console.WriteLine();
					totalmatches = 0;
					int resultnum = DoFolder(pathpart, filemask, findtext);
					// The leading \r returns to the start of the status line, and padding to 80
					// characters covers leftover status text.
					Console.WriteLine(("\r" + "mgrep complete. {0} files, {1} total matches found.").PadRight(80, ' '), resultnum, totalmatches);

					if (waitforkeypress)
					{
						Console.WriteLine("Press any key to quit.");
						Console.ReadKey(true);
					}
				}
				else
				{
					AssemblyName asmn = Assembly.GetEntryAssembly().GetName();
					Highlight(ConsoleColor.White);
					Console.WriteLine($"mgrep - File grep utility {asmn.Version.Major}.{asmn.Version.Minor} - (c)taltalor Software 2007-2023");
					Original();
					Console.WriteLine("Usage:   mgrep <file(s)> <searchtext> [switches]");
					Console.WriteLine("Example: mgrep *.ini \"text to find\" -r");
					Console.WriteLine("");
					Console.WriteLine("Valid switches are:");
					Highlight();
					Console.Write("-w");
					Original();
					Console.WriteLine("   Wait for keypress at end of all scans");
					Highlight();
					Console.Write("-r");
					Original();
					Console.WriteLine("   Recursive. Search subdirectories too");
					Highlight();
					Console.Write("-u");
					Original();
					Console.WriteLine("   Unique hits. Each line produces a maximum of one hit.");
					Highlight();
					Console.Write("-n");
					Original();
					Console.WriteLine("   On hit, show minus n lines (default = 1)");
					Highlight();
					Console.Write("+n");
					Original();
					Console.WriteLine("   On hit, show plus n lines (default = 1)");
					Console.WriteLine("");
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine($"mgrep error encountered:\r\n" + ex.Message);
			}

		}
	}
}
