/*
 * Reads a tab-separated, UTF-16 transaction log named on the command line and builds an ordered
 * list of event, perform and field-event records, each holding the exec lines and parameters that
 * follow it. Main drives the parse: Trim_DateTimeAndProcessID strips the timestamp and process ID
 * from each line, the static regexes classify the remaining text, and records collect in the
 * shared static g_CDOs. Each record then yields a summary table row and an indented detail entry,
 * rendered through a StringTemplate into txnprof.html, which is then opened through the shell.
 */
#define DEBUG
using System;
using System.Text;					// for StringBuilder
using System.Collections;
using System.Collections.Specialized;

using System.Diagnostics;			// for process.Start
using System.IO;					// for stream operation
using System.Text.RegularExpressions;
using Antlr.StringTemplate;


namespace InSiteTransactionProfiler {
	
	/// <summary>
	/// Summary description for Exec.
	/// </summary>
	public class Exec {
		public DateTime  startTime;
		public int processID;
		public String execName;
		/// <summary>
		/// Parallel lists: entry i of paramName pairs with entry i of paramValue, so both must
		/// always be added to together.
		/// </summary>
		public StringCollection paramName = new StringCollection();
		public StringCollection paramValue = new StringCollection();

		public Exec(String exec, DateTime startTime, int processID)  {
			this.execName = exec;
			this.startTime = startTime;
			this.processID = processID;
		}
	}

	/// <summary>
	/// Shared base of the three record kinds; depth is the nesting level parsed from the log, and
	/// execs holds the exec lines read after the record's header line.
	/// </summary>
	public abstract class CDOInfo {
		public DateTime startTime;
		public int processID;
		public int depth;
		public String CDOname;
		public ExecList execs = new ExecList();

		public CDOInfo(DateTime startTime, int processID, int depth, String cdoName) {
			this.startTime = startTime;
			this.processID = processID;
			this.depth = depth;
			this.CDOname = cdoName;
		}
	}
	
	public class CDOEvent:CDOInfo {
		public String eventName;
		public CDOEvent(String eventName, DateTime startTime, int processID, int depth, String cdoName):base(startTime, processID, depth, cdoName) {
			this.eventName = eventName;
		}
	}

	public class CDOPerform:CDOInfo {
		public String performName;
		public CDOPerform(String perform, DateTime startTime, int processID, int depth, String cdoName):base(startTime,processID, depth, cdoName) {
			this.performName = perform;
		}
	}
	
	public class CDOFieldEvent:CDOInfo {
		public string eventName;
		public string fieldName;
		public CDOFieldEvent(String eventName, String fieldName, DateTime startTime, int processID, int depth, String cdoName):base(startTime, processID, depth, cdoName) {
			this.eventName = eventName;
			this.fieldName = fieldName;
		}
	}

	/// <summary>
	/// Records in log order, plus figures for the whole service; the end time and process ID are
	/// set only when a line starting with "deleting transaction" is seen, and otherwise keep their
	/// default values.
	/// </summary>
	public class InSiteTxnLog : CollectionBase {
		// Common background information of the transaction
		public DateTime   service_start_time;
		public int        service_start_pcs_id;
		public DateTime   service_end_time;
		public int        service_end_pcs_id;
		public String     service_name;
		public String     user_name;
		public CDOInfo this[int index]  
		{
			get  
			{
				return( (CDOInfo) List[index] );
			}
			set
			{
				List[index] = value;
			}
		}

		public int Add(CDOInfo value)  
		{
			return List.Add(value);
		}
		public int IndexOf(CDOInfo value)  
		{
			return List.IndexOf(value);
		}
		public void Insert(int index, CDOInfo value)  
		{
			List.Insert(index, value);
		}
		public void Remove(CDOInfo value)  
		{
			List.Remove(value);
		}
		public bool Contains(CDOInfo value)  
		{
			// If value is not of type CDOInfo, this will return false.
			return( List.Contains(value ));
		}

		/// <summary>
		/// Time of the last exec.
		/// </summary>
		public DateTime LastCDOEndTime {
			get {
				int cdoIndex = this.Count - 1;
				int execIndex;
				// CDOs without execs at the end are stepped back over to the last CDO that has
				// one. With no exec at all, the last CDO's start time is used.
				while( cdoIndex >= 0 && this[cdoIndex].execs.Count == 0 ) {
					cdoIndex--;
				}
				// Requires at least one record: with none, this reads index -1 of the list, which
				// throws.
				if( cdoIndex < 0 )
					return this[this.Count - 1].startTime;
				execIndex = this[cdoIndex].execs.Count - 1;
				return this[cdoIndex].execs[execIndex].startTime;
			}
		}
	}

	public class ExecList : CollectionBase {
		public Exec this[int index]  
		{
			get  
			{
				return( (Exec) List[index] );
			}
			set  
			{
				List[index] = value;
			}
		}

		public int Add(Exec value)  
		{
			return( List.Add( value ) );
		}
		public int IndexOf(Exec value)  
		{
			return( List.IndexOf(value) );
		}
		public void Insert(int index, Exec value)  
		{
			List.Insert(index, value);
		}
		public void Remove(Exec value)  
		{
			List.Remove(value);
		}
		public bool Contains(Exec value)  
		{
			// If value is not of type Exec, this will return false.
			return( List.Contains(value ));
		}

		/// <summary>
		/// CollectionBase calls this before each insert or set; the exact-type comparison also
		/// rejects subclasses of Exec.
		/// </summary>
		protected override void OnValidate(Object value)  
		{
			if (value.GetType() != Type.GetType("InSiteTransactionProfiler.Exec"))
				throw new ArgumentException("value must be of type Exec.", "value");
		}
	}


	class txnprof {		
		[STAThread]
		static int Main(string[] args)
		{
			// Check parameter
			if( args.Length != 1 )
				return PrintUsage();

			// The log is read as UTF-16.
			StreamReader sr = new StreamReader(args[0], System.Text.Encoding.Unicode);
			String line_in;
			DateTime dt;		// for parse DateTime string
			int pcs_id;			// for parse processor id
			CDOInfo cdo = null;			// for newly read in cdo log
			Boolean alreadyAdded = false;
			Match m;
			try {
				// Read in service basic information
				line_in = Trim_DateTimeAndProcessID( sr.ReadLine(), out g_CDOs.service_start_time, out g_CDOs.service_start_pcs_id );
				// The service name starts at column 21 of the first message and runs to the next
				// space; the user name starts four characters past that space. If the space is at
				// 30, the name is 21 to 29 and the user name starts at 34.
				g_CDOs.service_name = line_in.Substring(21, line_in.IndexOf(' ', 21) - 21);
				g_CDOs.user_name = line_in.Substring(line_in.IndexOf(' ', 21) + 4);

				// Build InSiteTxnLog collction
				line_in = Trim_DateTimeAndProcessID( sr.ReadLine(), out dt, out pcs_id );
				// Trim_DateTimeAndProcessID returns an empty string at end of file, which ends the
				// loop; a line whose message text is empty ends it too.
				while( line_in != String.Empty ) {
					// Event
					m = reCDOEvent.Match(line_in);
					if( m.Success ) {
						String depth = m.Result("${depth}");
						String cdo_name = m.Result("${cdo}");
						String cdo_event = m.Result("${event}");
						// Depth is captured as \w+, so a non-numeric depth makes Int32.Parse
						// throw.
						cdo = new CDOEvent(cdo_event, dt, pcs_id, Int32.Parse(depth), cdo_name);
						// A new record is pending and is added once, after its execs are gathered.
						alreadyAdded = false;
					}

					// Perform
					m = reCDOPerform.Match(line_in);
					if( m.Success ) {
						String depth = m.Result("${depth}");
						String cdo_name = m.Result("${cdo}");
						String cdo_perform = m.Result("${perform}");
						cdo = new CDOPerform(cdo_perform, dt, pcs_id, Int32.Parse(depth), cdo_name);
						alreadyAdded = false;
					}

					// CDOFieldEvent
					m = reCDOFieldEvent.Match(line_in);
					if( m.Success ) {
						String depth = m.Result("${depth}");
						String cdo_name = m.Result("${cdo}");
						String cfld_name = m.Result("${field}");
						String cfld_event = m.Result("${event}");
						cdo = new CDOFieldEvent(cfld_event, cfld_name, dt, pcs_id, Int32.Parse(depth), cdo_name);
						alreadyAdded = false;
					}

					// Exec
					Boolean alreadyRead = false;
					// Reads one line past a record header; after an exec, the parameter loop has
					// already read the next line, so alreadyRead stops a second read. A non-exec
					// line breaks out and stays in line_in for the next outer pass.
					while( true ) {
						if( !reExec.Match(line_in).Success && !alreadyRead )
							line_in = Trim_DateTimeAndProcessID( sr.ReadLine(), out dt, out pcs_id );
						m = reExec.Match(line_in);
						if( m.Success ) {
							String exec = m.Result("${exec}");
							Exec e = new Exec(exec, dt, pcs_id);
							// search Parameters
							while(true) {
								// Consumes parameter lines until the first one that is not a
								// parameter line, which is left in line_in.
								line_in = Trim_DateTimeAndProcessID( sr.ReadLine(), out dt, out pcs_id );
								m = reParameter.Match(line_in);
								if( m.Success ) {
									String name = m.Result("${name}");
									String val = m.Result("${value}");
									e.paramName.Add(name);
									e.paramValue.Add(val);
								} else {
									break;
								}
							}
							// Execs always attach to the most recently parsed record, even across
							// unrecognised lines in between.
							cdo.execs.Add(e);
							alreadyRead = true;
						} else {
							break;
						}
					} // end of Exec parsing

					// Outer passes that match no record keep the same cdo, so this flag prevents
					// adding it twice.
					if( !alreadyAdded ) {
						g_CDOs.Add(cdo);
						alreadyAdded = true;
					}

					// Destroy
					if( line_in.StartsWith("deleting transaction") ) {
						// If several lines match, the last one wins.
						g_CDOs.service_end_time = dt;
						g_CDOs.service_end_pcs_id = pcs_id;
					}
				} // end of while
			} finally {
				sr.Close();
			}

			//
			// Output to HTML file
			//
			StringTemplateGroup stg_trnprof = new StringTemplateGroup( "txnprof" );
			StringTemplate txnprof_html = stg_trnprof.GetInstanceOf("txnprof");
			txnprof_html.SetAttribute("TITLE", String.Format("txnprof Output of the InSite Transaction Log file {0}", args[0]));
			// Repeated SetAttribute calls with the same name build a multi-valued attribute in
			// StringTemplate, so rows and detail lines accumulate in order.
			txnprof_html.SetAttribute("TOTAL_CDO_CALLED", g_CDOs.Count);
			txnprof_html.SetAttribute("SERVICE_NAME", g_CDOs.service_name);
			txnprof_html.SetAttribute("USER_NAME", g_CDOs.user_name);
			txnprof_html.SetAttribute("SERVICESTARTPCSID", g_CDOs.service_start_pcs_id);
			txnprof_html.SetAttribute("SERVICESTARTTIME", milsecDateTime(g_CDOs.service_start_time));
			txnprof_html.SetAttribute("LASTCDOENDTIME", milsecDateTime(g_CDOs.LastCDOEndTime));
			txnprof_html.SetAttribute("LASTCDOTIMESPAN", g_CDOs.LastCDOEndTime - g_CDOs.service_start_time);
			txnprof_html.SetAttribute("SERVICEENDPCSID", g_CDOs.service_end_pcs_id);
			txnprof_html.SetAttribute("SERVICEENDTIME", milsecDateTime(g_CDOs.service_end_time));
			txnprof_html.SetAttribute("TOTALSERVICETIMESPAN", g_CDOs.service_end_time - g_CDOs.service_start_time);

			// A record's duration is the next record's start minus its own; the last one runs to
			// service_end_time. Starts at .100 and .350 seconds give 250 ms.
			for(int index=0; index<g_CDOs.Count; index++) {
				DateTime nextStartTime;
				if( index + 1 == g_CDOs.Count) {
					nextStartTime = g_CDOs.service_end_time;
				} else {
					nextStartTime = g_CDOs[index+1].startTime;
				}
				// Sequence numbers start at 1 and serve both as the table's link target and the
				// detail entry's anchor name.
				txnprof_html.SetAttribute("GeneralCDOInfo", GeneralCDOInfoInTable(index+1, g_CDOs[index], nextStartTime));
				int depth = g_CDOs[index].depth;
				txnprof_html.SetAttribute("DETAILLOGS",  GeneralCDOInfoWithDepth(depth, g_CDOs[index], index+1));
				// Execs are printed one indent level below their record.
				foreach( Exec e in g_CDOs[index].execs ) {
					// for perform always +1
					txnprof_html.SetAttribute("DETAILLOGS", GeneralExecInfo(depth+1, e));
				}
			}

			// Write into file
			StreamWriter sw = new StreamWriter("txnprof.html", false, System.Text.Encoding.Unicode);
			try {
				sw.Write( txnprof_html.ToString() );
			} finally {
				sw.Close();
			}

			// UseShellExecute lets the HTML file open with its registered handler instead of being
			// run as a program.
			System.Diagnostics.Process.Start(new ProcessStartInfo("txnprof.html") { UseShellExecute = true });
			return 0;
		}

		/// <summary>
		/// Builds the anchored detail line for a record, indented four spaces per depth level;
		/// CDOType shows the runtime class name of the record.
		/// </summary>
		static string GeneralCDOInfoWithDepth(int depth, CDOInfo cdo, int CDONo) {
			string d = new string(' ', depth*4);
			if( cdo is CDOEvent) {
				CDOEvent e = (CDOEvent) cdo;
				return String.Format("<a name={5}>{0}Event: {3} CDOType:{1} CDOName:{2} Depth:{4}\r\n</a>", d, e.GetType().Name, e.CDOname, e.eventName, e.depth, CDONo);
			} else if( cdo is CDOFieldEvent ) {
				CDOFieldEvent e = (CDOFieldEvent) cdo;
				return String.Format("<a name={6}>{0}Field: {3} Event:{4} CDOType:{1} CDOName:{2} Depth:{5}\r\n</a>", d, e.GetType().Name, e.CDOname, e.fieldName, e.eventName, e.depth, CDONo);
			} else if( cdo is CDOPerform) {
				CDOPerform e = (CDOPerform) cdo;
				return String.Format("<a name={5}>{0}Perform: {3} CDOType:{1} CDOName:{2} Depth:{4}\r\n</a>", d, e.GetType().Name, e.CDOname, e.performName, e.depth, CDONo);
			} else {
				return String.Format("Unknow CDOInfo type {0}\r\n", cdo.GetType().Name);
			}
		}

		/// <summary>
		/// Renders the exec as name(param=&gt;value, ...), skipping two internal parameters. With
		/// __ExeIndex, __FunctionId, A=1 and B=2 the loop appends "A=&gt;1, B=&gt;2, ", the count 4
		/// exceeds 2, and the trailing ", " is cut, giving "name(A=&gt;1, B=&gt;2)".
		/// </summary>
		static string GeneralExecInfo(int depth, Exec e) {
			StringBuilder strb = new StringBuilder(100);
			strb.AppendFormat("{0}{1}(", new String(' ', depth*4), e.execName);
			for(int index=0; index<e.paramName.Count; index++) {
				if( e.paramName[index] != "__ExeIndex" && e.paramName[index] != "__FunctionId" )
				strb.AppendFormat("{0}=>{1}, ", e.paramName[index], e.paramValue[index]);
			}
			// Remove last ", "
			if( e.paramName.Count > 2 ) // current we display two more parameter
				strb.Remove(strb.Length-2,2);
			strb.Append(")\r\n");
			return strb.ToString();
		}

		/// <summary>
		/// Emits an eight-column row: sequence, depth, CDO name, field, event, perform, exec count
		/// and milliseconds; the link sits in the column of the record's own kind, and a field
		/// event shows its event unlinked.
		/// </summary>
		static string GeneralCDOInfoInTable(int seq, CDOInfo cdo, DateTime endTime) {
			TimeSpan tSpan = endTime - cdo.startTime;
			if( cdo is CDOEvent) {
				CDOEvent e = (CDOEvent) cdo;
				return String.Format("<TR><TD>{5}</TD><TD>{0}</TD><TD>{1}</TD><TD>&nbsp;</TD><TD><a href=\"#{5}\">{2}</a></TD><TD>&nbsp;</TD><TD>{3}</TD><TD>{4}</TD></TR>\r\n", e.depth, e.CDOname, e.eventName, e.execs.Count, tSpan.TotalMilliseconds, seq);
			} else if( cdo is CDOFieldEvent ) {
				CDOFieldEvent e = (CDOFieldEvent) cdo;
				return String.Format("<TR><TD>{6}</TD><TD>{0}</TD><TD>{1}</TD><TD><a href=\"#{6}\">{2}</a></TD><TD>{3}</TD><TD>&nbsp;</TD><TD>{4}</TD><TD>{5}</TD></TR>\r\n", e.depth, e.CDOname, e.fieldName, e.eventName, e.execs.Count, tSpan.TotalMilliseconds, seq);
			} else if( cdo is CDOPerform) {
				CDOPerform e = (CDOPerform) cdo;
				return String.Format("<TR><TD>{5}</TD><TD>{0}</TD><TD>{1}</TD><TD>&nbsp;</TD><TD>&nbsp;</TD><TD><a href=\"#{5}\">{2}</a></TD><TD>{3}</TD><TD>{4}</TD></TR>\r\n", e.depth, e.CDOname, e.performName, e.execs.Count, tSpan.TotalMilliseconds, seq);
			} else {
				return String.Format("Unknow CDOInfo type {0}", cdo.GetType().Name);
			}
		}

		/// <summary>
		/// Expects the timestamp before the first tab, the process ID from column 19 to the next
		/// tab, and the message after it. If that tab is at 24, the ID is columns 19 to 23 and the
		/// message starts at 25.
		/// </summary>
		static string Trim_DateTimeAndProcessID(string line_in, out DateTime dt, out int pcs_id) {
			if( line_in == null ) {
				dt = DateTime.MinValue;
				pcs_id = Int32.MinValue;
				// A null line at end of file yields MinValue markers and an empty message, which
				// ends the caller's loops.
				return String.Empty;
			} else {
				// Trim Time_and_PID
				dt = To_DateTime(line_in.Substring(0, line_in.IndexOf('\t')));
				// The process ID starts at fixed column 19 and runs to the next tab. The message
				// text starts right after that tab.
				pcs_id = Int32.Parse(line_in.Substring(19, line_in.IndexOf('\t', 19) -19));
				return line_in.Substring(line_in.IndexOf('\t', 19) + 1);
			}
		}

		/// <summary>
		/// Yoou have to know what's your local timezone
		/// </summary>
		private static DateTime To_DateTime(String dt) {
			// Reads yyyyMMddHHmmss from the first fourteen characters, skips one, then three
			// millisecond digits at 15 to 17, so "042" gives 42 ms.
			int year = Int32.Parse( dt.Substring(0, 4));
			int mon = Int32.Parse( dt.Substring(4, 2));
			int day = Int32.Parse( dt.Substring(6, 2));
			int hour = Int32.Parse( dt.Substring(8, 2));
			int min = Int32.Parse( dt.Substring(10, 2));
			int sec = Int32.Parse( dt.Substring(12, 2));
			int mil = Int32.Parse( dt.Substring(15, 3));
			// The same offset, fixed once at startup, is added to every parsed time.
			return new DateTime(year, mon, day, hour, min, sec, mil) + utc_span;
		}

		private static String milsecDateTime(DateTime dt) {
			// Format "u" carries no fraction, so the milliseconds are appended as three digits.
			// For example, 5 ms prints as ".005".
			return String.Format("{0}.{1:000}", dt.ToString("u"), dt.Millisecond);
		}



		private static int PrintUsage() {
			Console.WriteLine("txnprof [insite_transaction.log]");
			return 1;
		}

		// private member
		private static TimeSpan utc_span = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
		/// <summary>
		/// Shared by Main and every report step; filled during parsing and read when the report is
		/// built.
		/// </summary>
		private static InSiteTxnLog g_CDOs = new InSiteTxnLog();

		//regular expression
		private static RegexOptions matchOpt = RegexOptions.Compiled | RegexOptions.Singleline;

		/// <summary>
		/// Depth: 3  CDO MfrActionCode_MV Event: FieldChanged
		/// </summary>
		private static Regex reCDOEvent = new Regex(@"Depth: (?<depth>\w+)\s+CDO:? (?<cdo>\w+) Event: (?<event>\w+)", matchOpt);

		/// <summary>
		/// Depth: 2  CDO: VMSn Perform: Close
		/// </summary>
		private static Regex reCDOPerform = new Regex(@"Depth: (?<depth>\w+)\s+CDO: (?<cdo>\w+) Perform: (?<perform>\w+)", matchOpt);

		/// <summary>
		/// Depth: 2  CDO: OpMfgTerms Field: Restrictions Event: FieldChanged
		/// </summary>
		private static Regex reCDOFieldEvent = new Regex(@"Depth: (?<depth>\w+)\s+CDO: (?<cdo>\w+) Field: (?<field>\w+) Event: (?<event>\w+)", matchOpt);

		/// <summary>
		/// Exec: Camstar.Rst.Exec.1
		/// </summary>
		private static Regex reExec = new Regex(@"Exec: Camstar.(?<exec>[\w.]+).1", matchOpt);

		/// <summary>
		/// Name: RestrictionCode Value: OpMfg
		/// </summary>
		private static Regex reParameter = new Regex(@"Name: (?<name>\w+) Value: (?<value>.+)", matchOpt);
	}
}
