/*
 * Integration tests that run mgrep.dll through the dotnet host and check its captured standard
 * output. Folder builds a fresh temporary file tree, Run starts the program in that folder with
 * the given arguments, and each test combines the two. Together they pin down the usage text, the
 * search and header format, context lines, recursion, unique mode, the wait prompt and error
 * output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace taltalor.mgrep.Tests
{
	// Each test runs the built program as a user would, in a temporary folder it fills.
	public class MgrepTests
	{
		/// <summary>
		/// Arguments alternate relative path and content, so Folder("a.txt", "x") writes one file;
		/// the GUID name gives each call its own folder.
		/// </summary>
		static string Folder(params string[] files)
		{
			string dir = Path.Combine(Path.GetTempPath(), "mgrep-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			for (int i = 0; i < files.Length; i += 2)
			{
				string f = Path.Combine(dir, files[i]);
				// Creates parent folders first so nested paths such as "sub/c.txt" can be written.
				Directory.CreateDirectory(Path.GetDirectoryName(f));
				File.WriteAllText(f, files[i + 1]);
			}
			return dir;
		}

		static string Run(string cwd, params string[] args)
		{
			var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = cwd, RedirectStandardOutput = true, RedirectStandardInput = true };
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mgrep.dll"));
			foreach (string a in args)
				psi.ArgumentList.Add(a);
			using Process p = Process.Start(psi);
			// Input is closed at once, so the program is never handed keystrokes by the test.
			p.StandardInput.Close();
			// Output is read to the end before WaitForExit, so a full pipe buffer cannot stall
			// both processes.
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return output;
		}

		const string Five = "one\ntwo\nThree Foo here\nfour\nfive\n";

		[Fact]
		public void FewerThanTwoArgumentsPrintUsage()
		{
			string dir = Folder();
			foreach (string output in new[] { Run(dir), Run(dir, "*.txt") })
			{
				Assert.Contains("Usage:   mgrep <file(s)> <searchtext> [switches]", output);
				foreach (string sw in new[] { "-w   Wait", "-r   Recursive", "-u   Unique", "-n   On hit, show minus", "+n   On hit, show plus" })
					Assert.Contains(sw, output);
				Assert.DoesNotContain("mgrep complete", output);
			}
		}

		[Fact]
		public void SearchesMaskInCurrentFolderIgnoringCase()
		{
			string dir = Folder("a.txt", Five, "b.log", "foo\n");
			string output = Run(dir, "*.txt", "fOO");
			string header = Path.Combine(dir, "a.txt") + "#3:";
			// The header names the first hit line as "#3:", and the dashed separator below the
			// block matches the header's length.
			Assert.Contains($"\n{header}\n#2: two\n#3: Three Foo here\n#4: four\n{new string('-', header.Length)}\n", output);
			Assert.Contains("mgrep complete. 1 files, 1 total matches found.", output);
			Assert.DoesNotContain("b.log", output);
		}

		[Fact]
		public void RecursesOnlyWithR()
		{
			string dir = Folder("a.txt", Five, "sub/c.txt", "x\nfoo\n");
			string flat = Run(dir, "*.txt", "foo");
			string deep = Run(dir, "*.txt", "foo", "-r");
			Assert.DoesNotContain("c.txt", flat);
			Assert.Contains("mgrep complete. 1 files, 1 total matches found.", flat);
			Assert.Contains(Path.Combine(dir, "sub", "c.txt") + "#2:\n#1: x\n#2: foo\n", deep);
			Assert.Contains("mgrep complete. 2 files, 2 total matches found.", deep);
		}

		[Fact]
		public void ContextLinesFollowSwitchesAndStopAtFileEnds()
		{
			string dir = Folder("a.txt", Five, "b.txt", "foo\nlast\n");
			string output = Run(dir, "a.txt", "foo", "-0", "+2");
			Assert.Contains("#3:\n#3: Three Foo here\n#4: four\n#5: five\n---", output);
			output = Run(dir, "b.txt", "foo", "-3");
			Assert.Contains("#1:\n#1: foo\n#2: last\n---", output);
			Assert.DoesNotContain("mgrep error", output);
		}

		[Fact]
		public void UniqueSkipsLineIndexesAlreadyHitInAnyFileButCountsThem()
		{
			string dir = Folder("a.txt", "x\nfoo\n", "b.txt", "y\nfoo\n");
			string output = Run(dir, "*.txt", "foo", "-u");
			// Splitting on a marker gives one more piece than it has occurrences, so 2 means one
			// printed hit and 3 means two.
			Assert.Equal(2, output.Split("#2: foo").Length);
			Assert.Contains("2 files, 2 total matches found.", output);
			Assert.Equal(3, Run(dir, "*.txt", "foo").Split("#2: foo").Length);
		}

		[Fact]
		public void WaitPromptsAfterClosingCount()
		{
			string output = Run(Folder("a.txt", Five), "*.txt", "foo", "-w");
			Assert.Matches(@"1 total matches found\. *\nPress any key to quit\.", output);
		}

		[Fact]
		public void MissingFolderEndsInError()
		{
			string output = Run(Folder(), "nope/*.txt", "foo");
			// The expected line break is "\r\n" here, not the "\n" used in the other checks.
			Assert.Contains("mgrep error encountered:\r\n", output);
			Assert.Contains("nope", output);
		}

		[Fact]
		public void FileNameHoldingTextIsItsHeader()
		{
			string dir = Folder("foo.txt", "foo\n");
			string output = Run(dir, "*.txt", "foo");
			// When the file name itself contains the search text, the header is the bare path with
			// no "#n:" suffix.
			Assert.Contains(Path.Combine(dir, "foo.txt") + "\n#1: foo\n-", output);
			Assert.DoesNotContain("foo.txt#", output);
		}

		[Fact]
		public void MaskWithFolderSearchesThatFolder()
		{
			string dir = Folder("logs/a.txt", Five, "logs/sub/c.txt", "foo\n");
			string mask = Path.Combine(dir, "logs", "*.txt");
			// Runs from an empty folder, so only the folder named in the mask is searched, and sub
			// is reached only with -r.
			Assert.Contains("mgrep complete. 1 files, 1 total matches found.", Run(Folder(), mask, "foo"));
			string output = Run(Folder(), mask, "foo", "-r");
			Assert.Contains(Path.Combine(dir, "logs", "sub", "c.txt") + "#1:", output);
			Assert.Contains("mgrep complete. 2 files, 2 total matches found.", output);
		}
	}
}
