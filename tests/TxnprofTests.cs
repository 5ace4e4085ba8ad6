/*
 * Tests for the txnprof command-line profiler. Two of them run the built txnprof.dll as a child
 * process through the shared Run helper and check its exit code, its printed output and the
 * txnprof.html report it writes into the working folder. ProfileWritesReport first builds a small
 * transaction log in a temporary folder and reads the private reExec pattern by reflection, so its
 * exec lines match whatever that regex expects. The last test calls InSiteTxnLog directly, with no
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using InSiteTransactionProfiler;
using Xunit;

public class TxnprofTests {
	// Runs the built txnprof.dll as users run it, in dir, with stubs/ first on PATH.
	static int Run(String dir, out String output, params String[] args) {
		ProcessStartInfo psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
		// The dll is taken from the test's own output folder, so the test build has to copy
		// txnprof.dll there.
		psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "txnprof.dll"));
		foreach( String a in args )
			psi.ArgumentList.Add(a);
		// Four levels up from the test output folder reaches the repository's stubs folder; the
		// PATH built below is colon-separated, the Unix form.
		String stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
		psi.Environment["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
		// With TZ set to UTC, the report's times read as the log's own clock values, for example
		// 12:30:45Z.005.
		psi.Environment["TZ"] = "UTC";
		using( Process p = Process.Start(psi) ) {
			// Output is read to the end before WaitForExit, so a full output pipe cannot leave the
			// child blocked while the test waits.
			output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return p.ExitCode;
		}
	}

	[Fact]
	public void UsageOnWrongArgumentCount() {
		String output;
		// Both no arguments and two arguments must give exit code 1 and the one-line usage text.
		Assert.Equal(1, Run(AppContext.BaseDirectory, out output));
		Assert.Equal("txnprof [insite_transaction.log]", output.Trim());
		Assert.Equal(1, Run(AppContext.BaseDirectory, out output, "a.log", "b.log"));
		Assert.Equal("txnprof [insite_transaction.log]", output.Trim());
	}

	[Fact]
	public void ProfileWritesReport() {
		String dir = Directory.CreateTempSubdirectory().FullName;
		// CDO and Exec lines as the regexes' doc comments write them; the exec prefix is taken from reExec.
		String pattern = typeof(InSiteTxnLog).Assembly.GetType("InSiteTransactionProfiler.txnprof")
			.GetField("reExec", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null).ToString();
		// The literal text before the pattern's first named group; each exec line appends a name
		// such as Rst.Exec.1 to it.
		String exec = pattern.Substring(0, pattern.IndexOf("(?<"));
		// Lines are joined with CRLF and written as UTF-16; the trailing empty string leaves a
		// final CRLF.
		File.WriteAllText(Path.Combine(dir, "t.log"), String.Join("\r\n",
			"20240101123045.005\t12345\tcreating transaction TrackIn by Admin",
			"20240101123045.010\t1234\tDepth: 1  CDO: Container Event: Execute",
			"20240101123045.020\t1234\t" + exec + "Rst.Exec.1",
			"20240101123045.021\t1234\tName: __ExeIndex Value: 1",
			"20240101123045.022\t1234\tName: __FunctionId Value: 7",
			"20240101123045.023\t1234\tName: Qty Value: 5",
			"20240101123045.100\t1234\tDepth: 2  CDO: OpMfgTerms Field: Restrictions Event: FieldChanged",
			"20240101123045.260\t1234\t" + exec + "Fld.Check.1",
			"20240101123045.390\t1234\t" + exec + "Fld.Save.1",
			"20240101123045.500\t1234\tDepth: 3  CDO: VMSn Perform: Close",
			"20240101123046.000\t12345\tdeleting transaction", ""), System.Text.Encoding.Unicode);
		String output;
		Assert.Equal(0, Run(dir, out output, "t.log"));
		Assert.Contains("txnprof.html", output);
		String html = File.ReadAllText(Path.Combine(dir, "txnprof.html"));
		Assert.Contains("TrackIn", html);
		Assert.Contains(">Admin<", html);
		Assert.Contains("2024-01-01 12:30:45Z.005", html);
		Assert.Contains("2024-01-01 12:30:45Z.390", html);
		Assert.Contains("2024-01-01 12:30:46Z.000", html);
		// The 90, 400 and 500 in these rows equal the gaps from each CDO's start to the next one's
		// (.100 − .010, .500 − .100) and from the last CDO to the deleting line at 46.000.
		Assert.Contains("<TD>1</TD><TD>1</TD><TD>Container</TD><TD>&nbsp;</TD><TD><a href=\"#1\">Execute</a></TD><TD>&nbsp;</TD><TD>1</TD><TD>90</TD>", html);
		Assert.Contains("<TD>2</TD><TD>2</TD><TD>OpMfgTerms</TD><TD><a href=\"#2\">Restrictions</a></TD><TD>FieldChanged</TD><TD>&nbsp;</TD><TD>2</TD><TD>400</TD>", html);
		Assert.Contains("<TD>3</TD><TD>3</TD><TD>VMSn</TD><TD>&nbsp;</TD><TD>&nbsp;</TD><TD><a href=\"#3\">Close</a></TD><TD>0</TD><TD>500</TD>", html);
		// Of the three Name/Value lines, only Qty shows up as an argument, and the exec name
		// appears without its trailing .1.
		Assert.Contains("<a name=1>    Event: Execute CDOType:CDOEvent CDOName:Container Depth:1\n</a>        Rst.Exec(Qty=>5)\n", html);
		Assert.Contains("<a name=2>        Field: Restrictions", html);
		Assert.Contains("            Fld.Check()\n            Fld.Save()\n<a name=3>            Perform: Close", html);
		Directory.Delete(dir, true);
	}

	[Fact]
	public void LastCDOEndTimeIsTheLastExec() {
		InSiteTxnLog log = new InSiteTxnLog();
		CDOInfo withExecs = new CDOEvent("Execute", new DateTime(2024, 1, 1), 1, 1, "Container");
		withExecs.execs.Add(new Exec("A", new DateTime(2024, 1, 1, 0, 0, 0, 260), 1));
		withExecs.execs.Add(new Exec("B", new DateTime(2024, 1, 1, 0, 0, 0, 390), 1));
		log.Add(withExecs);
		// The two Performs added later have no execs, so the end time stays at exec B's 390.
		Assert.Equal(390, log.LastCDOEndTime.Millisecond);
		log.Add(new CDOPerform("Close", new DateTime(2024, 1, 1, 0, 0, 0, 500), 1, 2, "VMSn"));
		Assert.Equal(390, log.LastCDOEndTime.Millisecond);
		log.Add(new CDOPerform("Open", new DateTime(2024, 1, 1, 0, 0, 0, 600), 1, 3, "VMSn"));
		Assert.Equal(390, log.LastCDOEndTime.Millisecond);
		// Without any exec, the last CDO's start time.
		InSiteTxnLog noExecs = new InSiteTxnLog();
		// With no exec anywhere, the end time is the last CDO's own start time, here 500.
		noExecs.Add(new CDOPerform("Close", new DateTime(2024, 1, 1, 0, 0, 0, 500), 1, 1, "VMSn"));
		Assert.Equal(500, noExecs.LastCDOEndTime.Millisecond);
	}
}
