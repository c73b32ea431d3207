using System;
using System.IO;

using System.Diagnostics;
using System.Printing;

using System.Reflection;
using System.Runtime.Versioning;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;

namespace EvlaVo
{
    public delegate void AuditFormat(string format, params object[] args);

    public class DocumentTicketModificationFlags
    {
        public bool ForceMono;
        public bool ForceDuplexLongSide;
    }

    public class ThreadDetails
    {
        public string PrinterName;
        public FileInfo XPSFilename;
        public string DocumentName;
        public DocumentTicketModificationFlags TicketFlags = new DocumentTicketModificationFlags();
    }

    // Class to store parameter values we need to access while we are traversing the FixedPage structure of a document.
    public class PrintTicketEventContext
    {
        /// <summary>
        /// The event handlers are static and read all of this through Program.m_eventContext, so it
        /// must be filled before the writer raises ticket events.
        /// </summary>
        public XpsDocument m_doc;
        public ThreadDetails m_details;
        public PrintQueue m_printQueue;
        public PrintCapabilities m_pcaps;
        public IXpsFixedDocumentReader m_currentDoc { get; set; }
        public PrintTicket m_deltaForcePrintTicket;
        /// <summary>
        /// These hold the last merged job and document tickets, and each lower level merges on top
        /// of them. They stay null until the matching level produces a result.
        /// </summary>
        public PrintTicket m_JobPrintTicket;
        public PrintTicket m_DocPrintTicket;
    }

    public partial class Program
    {
		// Tracing option: Function called to output a trace message.
		public static AuditFormat Audit;
		// Tracing option: Configuration value for diagnostic output regarding print capability testing.
		public static bool EnableDiagnosticOutput = false;
		// Tracing option: Local storage of the location to output the trace / audit data to. 
		public static string TraceFile;

        public static void WriteAudit(string format, params object[] args)
		{
			if (Audit != null)
			{
				Audit(format, args);
			}
		}

        #region m_eventContext
        /// <summary>
        /// One shared context means a single print job per process at a time.
        /// </summary>
        static PrintTicketEventContext m_eventContext;
        #endregion // m_eventContext

		[STAThread]
        public static int Main(string[] args)
        {
			// Configure audit tracing.
			Audit += new AuditFormat(Program_Audit);

			try
			{
				// The trace file is added only when the key has a value. Audit then sends each
				// message to both the console and the file.
				TraceFile = ConfigurationManager.AppSettings["TraceFile"];
				if(false == String.IsNullOrEmpty(TraceFile))
					Audit += new AuditFormat(File_Audit);
			}
			catch (System.Exception)
			{
				WriteAudit("Failed to retrieve TraceFile appSettings key from .config file.  No trace file will be generated.");
			}

			try
			{
				// A missing key gives null, and Boolean.Parse throws on null, so an absent setting
				// ends in the fallback below.
				EnableDiagnosticOutput = Boolean.Parse(ConfigurationManager.AppSettings["EnableDiagnostics"]);
			}
			catch (System.Exception)
			{
				WriteAudit("Failed to retrieve EnableDiagnosticOutput appSettings key from the .config file.  Falling back to false.");
				EnableDiagnosticOutput = false;
			}

			try
			{
				// Get version information about the runtime this executable was compiled against.
				string pcv = Assembly.GetExecutingAssembly().ImageRuntimeVersion;
				WriteAudit("Executable created by version being used is {0}.", pcv);

                // Get runtime information about this environment, though it won't tell us which specific bundle of framework is being used
                // if there are actually multiple side-by-side versions.
                WriteAudit("Executing under .NET Version {0}", Environment.Version);

				WriteAudit("Job Submitter starting.");

				// Dump out our command line so administrators can investigate system call issues
				if ((null != args) && (args.Length > 0))
				{
					WriteAudit("Job Submitter started with args '{0}'.", String.Join(" ",args));
				}

				string dir = Directory.GetCurrentDirectory();
				WriteAudit("in working directory [{0}]", dir);

				// The first three arguments are positional and required. Anything after them must
				// be one of the known flags, or the run fails with -1.
				if (args == null || 3 > args.Length)
				{
					throw new ArgumentOutOfRangeException("args", "Please specify <printername> <xpsFilename> <documentName> encased in quotes.  <-fmono> and <-fduplexlong> are optional.");
				}

				ThreadDetails d = new ThreadDetails();
				d.PrinterName = args[0];
				d.XPSFilename = new FileInfo(args[1]);
				d.DocumentName = args[2];
				// Optionally handle ticket force flags.
				if (3 < args.Length) // Anything bigger than 3 means we have run out of required parameters.
				{
					for (int x = 3; x < args.Length; ++x)
					{
						switch (args[x])
						{
							case "-fmono":
								d.TicketFlags.ForceMono = true;
								break;
							case "-fduplexlong":
								d.TicketFlags.ForceDuplexLongSide = true;
								break;
							default:
								throw new ArgumentOutOfRangeException("args", string.Format("Argument at index {0} with a value of {1} is not supported.", x, args[x]));
						}
					}
				}

				// Reading Length throws FileNotFoundException for a missing file, so a bad path
				// fails here before PrintToPrinter's own check.
				WriteAudit("Document is {0} bytes in size.", d.XPSFilename.Length);
				PrintToPrinter(d);

				WriteAudit("Job Submitter finished, returning 0");
				return 0;
			}
            catch (Exception ex)
            {
                int exitCode = -1;
                string fullErrMsg = ex.Message;

				WriteAudit("Exception occured, e.Message: {0}", ex.Message);
                for (Exception inner = ex.InnerException;
                    inner != null; inner = inner.InnerException)
                {
					WriteAudit("inner.Message: {0}", inner.Message);
                    // An exit code of -2 marks job-information or capability failures found by
                    // matching the inner exception's message text. Any other failure returns -1.
                    if (inner.Message.StartsWith("An exception occurred while creating print job information.") ||
                        inner.Message.StartsWith("PrintTicket provider failed to retrieve PrintCapabilities."))
                        exitCode = -2;
                    // The separator is written as an escaped literal, so the log shows the
                    // characters \r\n instead of a line break.
                    fullErrMsg += "\\r\\n" + inner.Message;
                }
                WriteAudit(fullErrMsg);

				WriteAudit("Returning {0}", exitCode);
				return exitCode;
			}
		}

		/// <summary>
		/// This is the core Audit handler for the submitter.  
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		private static void Program_Audit(string format, params object[] args)
		{
			// Messages without arguments are written verbatim, so braces in them are never parsed
			// as format items.
			if (args == null || args.Length == 0)
			{
				// String.Format always throws exception if the format string contains escape sequences that don't appear to contain
				// any arguments.  During error codepaths, there can be a lot of such strings with asterisks in them.
				Console.WriteLine(format);
			}
			else
			{
				Console.WriteLine(format, args);
			}
		}

		/// <summary>
		/// This is used if a trace file has been specified and Audit has added an additional action to call this function.
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		private static void File_Audit(string format, params object[] args)
		{
			// This must always be checked in case it is null for other functions to be able to call it directly.
			if (string.IsNullOrEmpty(TraceFile))
				return;

			try
			{
				// Format output locally taking the current culture into account.
				string newMsg;
				if (args == null || args.Length == 0)
				{
					// String.Format always throws exception if the format string contains escape sequences that don't appear to contain
					// any arguments.  During error codepaths, there can be a lot of such strings with asterisks in them.
					newMsg = format;
				}
				else
				{
					newMsg = string.Format(format, args);
				}
                string fullmsg = string.Format("[PID {0}] [{1}] {2}\r\n", Process.GetCurrentProcess().Id.ToString("X"), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"), newMsg);
                // Each message opens and appends to the file. A failure is reported only to the
                // console, so the original message is not written to the file.
                File.AppendAllText(TraceFile, fullmsg);
			}
			catch (Exception traceExc)
			{
				// Report the failure to write the trace file through the console audit method.
				Program_Audit("Error writing audit log to TraceFile. {0}\r\n{1}. Incorrect configuration or a write lock is held elsewhere.", traceExc.Message, traceExc.StackTrace);
			}
		}

        // Print the XPS file.
        public static void PrintToPrinter (object state)
        {
            try
            {
                ThreadDetails details = (ThreadDetails)state;

                if (string.IsNullOrEmpty(details.PrinterName))
                    throw new ArgumentNullException("queueName");
                if (details.XPSFilename == null)
                    throw new ArgumentNullException("xpsFile");
                if (!details.XPSFilename.Exists)
                    throw new FileNotFoundException(string.Format("Unable to location the XPS File located at [{0}]", details.XPSFilename.FullName), details.XPSFilename.FullName);

                // Allow the name of the printer to be a UNC since on .NET 1.1 we don't have an API 
                // to get at shared name
                WriteAudit("Getting PrintServer");
                Stopwatch sw = new Stopwatch();
                sw.Start();
                // Splits "\\server\queue" into server and queue name. Any other form, including a
                // name with more backslashes, is looked up on the local print server. For example,
                // \\ps01\Office gives server \\ps01 and queue Office.
                var rx = new System.Text.RegularExpressions.Regex(@"^(\\\\[^\\]+)\\([^\\]+)$");
                var m = rx.Match(details.PrinterName);
                PrintServer ps = null;
                string pn = null;
                if (m.Success)
                {
                    ps = new PrintServer(m.Groups[1].ToString());
                    pn = m.Groups[2].ToString();
                }
                else
                {
                    ps = new LocalPrintServer();
                    pn = details.PrinterName;
                }
                Program.Audit("PS Name = {0} PQ Name = {1} ", ps.Name, pn);
                sw.Stop();
                Program.Audit("Getting LocalPrintServer took {0} ms.", sw.ElapsedMilliseconds);

                WriteAudit("Getting PrintQueue");
                sw.Reset();
                sw.Start();
                PrintQueue pq = GetPrintQueue(ps, pn);
                sw.Stop();
                Program.Audit("Getting PrintQueue took {0} ms.", sw.ElapsedMilliseconds);

                WriteAudit("Adding PrintJob");
                sw.Reset();
                sw.Start();
                AddJobToPrintQueue(pq, details);
                sw.Stop();
                Program.Audit("Adding Job to PrintQueue took {0} ms.", sw.ElapsedMilliseconds);
            }
            catch (System.Threading.ThreadAbortException)
            {
                WriteAudit("Caught ThreadAbortException.  WelnoNex stopping");
            }
            catch (AppDomainUnloadedException)
            {
                WriteAudit("Caught AppDomainUnloadedException.  WelnoNex stopping");
            }
            catch (Exception ex)
            {
                WriteAudit(ex.Message);
                WriteAudit(ex.StackTrace);
                // Other exceptions are rethrown so Main can map them to an exit code.
                throw;
            }
        }

        // Retrieve PrintQueue
        public static PrintQueue GetPrintQueue (PrintServer printServer, string printerName)
        {
            try
            {
                // Any lookup failure is replaced by a plain Exception, and the original exception
                // is not kept.
                return printServer.GetPrintQueue(printerName);
            }
            catch
            {
                throw new Exception (string.Format("Could not locate the printer named {0}", printerName));
            }
        }

        /// <summary>
        /// Get a ticket containing abstract print directives independent of the document being printed based on what is requested in the ticket flags.
        /// </summary>
        /// <param name="flags">The object containing boolean flags controlling whether ticket output modification should occur.</param>
        /// <returns>The print ticket reflecting the information supplied in the flags, or null if no modifications requird.</returns>
        private static PrintTicket GetDeltaPrintTicket(DocumentTicketModificationFlags flags)
        {
            // The result is null when neither flag is set. AddJobToPrintQueue takes that as the
            // signal that the file may be sent unchanged.
            PrintTicket ptForce = null;

            if (flags.ForceDuplexLongSide)
            {
                ptForce = new PrintTicket();
                WriteAudit("Forcing duplex");

                ptForce.Duplexing = Duplexing.TwoSidedLongEdge;
            }
            else
            {
                WriteAudit("Not forcing duplex");
            }
            if (flags.ForceMono)
            {
                if (ptForce == null)
                    ptForce = new PrintTicket();
                WriteAudit("Forcing monochrome");
                ptForce.OutputColor = OutputColor.Monochrome;

            }
            else
            {
                WriteAudit("Not forcing monochrome");
            }
            return ptForce;
        }

		/// <summary>
		/// Output extended diagnostics about the target printer's print capabilities to the log.
		/// </summary>
		/// <param name="pq"></param>
		private static void OutputPrintCapabilities (PrintQueue pq)
		{
			// Abort quickly if we aren't supposed to output diagnostic information to the log.
			if (EnableDiagnosticOutput == false)
				return;

			// This makes a separate capabilities query from
			// AdjustTicketFlagsFromPrintCapabilities, and it runs only when diagnostics are on.
			PrintCapabilities pc = pq.GetPrintCapabilities();
			string caps = string.Empty;
			// Get OutputColorCapability
			foreach (OutputColor oc in pc.OutputColorCapability)
			{
				caps += string.Format("{0};", Enum.GetName(oc.GetType(),oc));
			}
			WriteAudit("PrintCap OutputColor: {0}", caps);
			// Get Stapling
			caps = string.Empty;
			foreach (Stapling s in pc.StaplingCapability)
			{
				caps += string.Format("{0};", Enum.GetName(s.GetType(), s));
			}
			WriteAudit("PrintCap Stapling: {0}", caps);
			// Get Duplexing
			caps = string.Empty;
			foreach (Duplexing d in pc.DuplexingCapability)
			{
				caps += string.Format("{0};", Enum.GetName(d.GetType(), d));
			}
			WriteAudit("PrintCap Duplexing: {0}", caps);
			// Get PagesPerSheet
			caps = string.Empty;
			foreach (int i in pc.PagesPerSheetCapability)
			{
				caps += string.Format("{0};", i);
			}
			WriteAudit("PrintCap PagesPerSheet: {0}", caps);
			// Get PagesPerSheetDirection
			caps = string.Empty;
			foreach (PagesPerSheetDirection d in pc.PagesPerSheetDirectionCapability)
			{
				caps += string.Format("{0};", Enum.GetName(d.GetType(), d));
			}
			WriteAudit("PrintCap PagesPerSheetDirection: {0}", caps);
			// Get InputBin
			caps = string.Empty;
			foreach (InputBin ib in pc.InputBinCapability)
			{
				caps += string.Format("{0};", Enum.GetName(ib.GetType(),ib));
			}
			WriteAudit("PrintCap InputBin: {0}", caps);
			// Get MaxCopyCount -- no need to loop, only one property
			WriteAudit("PrintCap MaxCopyCount: {0}", pc.MaxCopyCount);
			// Get Collation
			caps = string.Empty;
			foreach (Collation c in pc.CollationCapability)
			{
				caps += string.Format("{0};", Enum.GetName(c.GetType(),c));
			}
			WriteAudit("PrintCap Collation: {0}", caps);
			caps = string.Empty;
			// Get PageMediaType
			foreach (PageMediaType pmt in pc.PageMediaTypeCapability)
			{
				caps += string.Format("{0};", Enum.GetName(pmt.GetType(),pmt));
			}
			WriteAudit("PrintCap PageMediaType: {0}", caps);
			// Get PageOrientation
			caps = string.Empty;
			foreach (PageOrientation po in pc.PageOrientationCapability)
			{
				caps += string.Format("{0};", Enum.GetName(po.GetType(), po));
			}
			WriteAudit("PrintCap PageOrientation: {0}", caps);
			// Get PageMediaSize
			caps = string.Empty;
			foreach (PageMediaSize pms in pc.PageMediaSizeCapability)
			{
				caps += string.Format("{0};", pms.PageMediaSizeName);
			}
			WriteAudit("PrintCap PageMediaSize: {0}", caps);
		}

        /// <summary>
        /// Add print job for specified file to the specified queue
        /// </summary>
        /// <param name="pq">Print Queue: the queue to add job to</param>
        /// <param name="d">Thread details: the XPS file, document name and ticket flags of the job</param>
        protected static void AddJobToPrintQueue(PrintQueue pq, ThreadDetails d)
        {
            // Log attempt to print
            WriteAudit("Starting AddJobToPrintQueue");

			// Declare here outside the try block so it is always visible in the exception handler and provide
			// an overall duration to aid in troubleshooting poorly performing OSes or environments.
			Stopwatch sw = new Stopwatch();

            try
            {
                sw.Start();

				PrintPort printPort = pq.QueuePort;
				string propertiesstr = string.Empty;
				// Port properties are only logged. The values are cast to PrintProperty, and nulls
				// are skipped.
				foreach (DictionaryEntry pair in printPort.PropertiesCollection)
				{
					// Value can be null.
					if (pair.Value != null)
					{
						System.Printing.IndexedProperties.PrintProperty pp = (System.Printing.IndexedProperties.PrintProperty)pair.Value;
						propertiesstr += string.Format("{0}={1};", pp.Name, pair.Value);
					}
				}
				if (false == string.IsNullOrEmpty(propertiesstr))
				{
					WriteAudit("Qorvane Port Properties [{0}] are: {1}", printPort.Name, propertiesstr);
				}

				// Conditionally only output print capability information to the log file.  It includes too much information
				// and otherwise rewrites the same information that is available in the spooler or as relatively static information
				// that is present in the Status Monitor or External Systems administration tools.
				try
				{
					// Test output of print capabilities, this doesn't change the ticket for whatever request is made.
					OutputPrintCapabilities(pq);
				}
				catch (Exception capexc)
				{
					WriteAudit("An error occured iterating over print capabilities. {0}.", capexc.Message);
				}

				// Validate and adjust the ticket flags from the output of the printer capabilities before we attempt to control the flow of the code and
				// mis-use the ticket flags as internal state.
				d.TicketFlags = AdjustTicketFlagsFromPrintCapabilities(pq, d.TicketFlags);

                // Create a delta print ticket based on tread details and print capabilities
                PrintTicket ptForce = GetDeltaPrintTicket(d.TicketFlags);

                // Check to see if we are using force flags and/or monochrome
                if (ptForce == null && pq.IsXpsDevice)
                {
                    //Add print job using method
                    WriteAudit("Calling AddJob with fastCopy set to true for XPS device.");
                    // With fastCopy true the file is copied straight to the spooler, and none of
                    // the ticket merge handlers run.
                    PrintSystemJobInfo job = pq.AddJob(d.DocumentName, d.XPSFilename.FullName, true);
                    if (job.IsInError)
                    {
                        WriteAudit("PrintJob IsInError");
                    }
                    WriteAudit("Qorvane XPS Job ID is [{0}] after {1} ms.", job.JobIdentifier, sw.ElapsedMilliseconds);
                }

                else
                {
                    // Submit using XpsDocumentWriter
                    WriteAudit("Calling XpsDocumentWriter to submit job.");
                    // This method is the only route where the force ticket and the merged tickets
                    // reach the printer.
                    PrintWithDocumentWriter(pq, d, ptForce);
                    WriteAudit("Job submission succeeded after {0} ms.", sw.ElapsedMilliseconds);
                }
				sw.Stop();
			}
			catch(PrintSystemException printExc)
			{
				sw.Stop();
				WriteAudit("Caught PrintSystemException in AddJobToPrintQueue");
				string errMessage = string.Format("FAIL: [{0}] could not be added to the print queue after {2} ms. {1}", d.XPSFilename.Name, printExc.Message, sw.ElapsedMilliseconds);
				string stackStr = printExc.StackTrace;
				for (Exception inner = printExc.InnerException;
					inner != null; inner = inner.InnerException)
				{
					// Known inner messages add a readable hint before the message itself. Every
					// inner exception's message and stack are appended.
					if (inner.Message == "File contains corrupted data.")
					{
						errMessage += string.Format(" {0} is not a valid XPS file. Use the isXPS Conformance Tool to debug it. ", d.XPSFilename.FullName);
					}
                    else if (inner.Message.Contains("A StartDocPrinter call was not issued."))
                    {
                        errMessage += "The job was manually cancelled. ";
                    }

					errMessage += inner.Message;
					stackStr += "\n" + inner.StackTrace;
				}
				errMessage += "STACK: " + stackStr;
                // The original PrintSystemException is kept as the inner exception so Main can
                // still walk the chain.
                throw new Exception(errMessage, printExc);
            }
			catch (Exception )
			{
				WriteAudit("Caught general exception in AddJobToPrintQueue");
				throw;
			}
        }

		/// <summary>
		/// Modify the ForceMono and ForceDuplexLongSide flags to what is actually possible on a printer that doesn't support both.
		/// </summary>
		/// <param name="pq"></param>
		/// <param name="flags"></param>
		/// <returns></returns>
		private static DocumentTicketModificationFlags AdjustTicketFlagsFromPrintCapabilities(PrintQueue pq, DocumentTicketModificationFlags flags)
		{
			// Declare internal instance of the flags class.
			DocumentTicketModificationFlags newflags = flags;

			// Validate the force flags against the printer capabilities so if a requested action
			// isn't supported it is clear in the logs.  If if the options are then expected
			// to succeed and the administrator is wrong the fatal errors will occur and be logged
			// to explain what the final spooled state of the ticket attempted was.
			PrintCapabilities pc = pq.GetPrintCapabilities();
			if (newflags.ForceMono)
			{
				// PrintCapabilities doesn't offer a standard interface to determine if monochrome is supported other than checking
				// for the enumeration being one of the xxxCapabilities properties (although the XPS Writer presents in the GUI a 
				// virtual printer that requires overriding the capabilities of the underlying hardware printer and driver of the machine it is
				// being printed on).  Additional print device types (cameras and scanners) may lie about the print capabilities and coerce the output
				// to something else without having to be black-and-white or the path the print settings UI takes would never be wrong
				// on that device class, particularly if it never exercised the code path that reduces an image to black-and-white
				// if it isn't supported.
				if (!pc.OutputColorCapability.Contains(OutputColor.Monochrome) && !pc.OutputColorCapability.Contains(OutputColor.Grayscale))
				{
					// Neither monochrome nor grayscale were returned for the printer manifest.  Don't submit the job with this force
					// flag as it will always fail.
					WriteAudit("The printer's OutputColorCapability does not contain Monochrome or Grayscale -- not forcing monochrome.");
					// Clearing the flag here stops GetDeltaPrintTicket from asking for monochrome
					// and also skips the later grayscale check.
					newflags.ForceMono = false;
				}
				else
					WriteAudit("Forcing monochrome.");
			}
			else
				WriteAudit("Not forcing monochrome.");

			// Same logic as above.
			if (newflags.ForceDuplexLongSide)
			{
				// To enforce long edge binding since ShortEdge isn't really two sided at all and the underlying UI uses the ShortEdge to OneSided force flag
				// to train users to use the new attributes.
				if (!pc.DuplexingCapability.Contains(Duplexing.TwoSidedLongEdge))
				{
					WriteAudit("The printer's DuplexingCapability does not contain TwoSidedLongEdge -- not forcing duplex.");
					newflags.ForceDuplexLongSide = false;
				}
				else
					WriteAudit("Forcing duplex.");
			}
			else
				WriteAudit("Not forcing duplex.");

			return newflags;
		}

		/// <summary>
		/// Handler if a writing cancelled event occurs, an error was logged in WritingCancelledEventArgs and must be thrown after audit logging if possible.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		static void docWriter_WritingCancelled(object sender, WritingCancelledEventArgs e)
		{
			WriteAudit("WritingCancelled event handler called.");
			// Throwing from the event handler carries the writer's error out of the Write call to
			// the caller.
			throw(e.Error);
		}

        /// <summary>
        /// Attempt to merge and validate different parts of a printticket, also returning the validated results.
        /// </summary>
        /// <param name="printQueue">The printer queue.</param>
        /// <param name="basePrintTicket">The base printticket.  If null and the deltaPrintTicket is also null validation results will be null since there is no merge to perform.</param>
        /// <param name="deltaPrintTicket">The delta printticket.  If null but the base printticket is not then the validation results will contain the validated base printticket.</param>
        /// <param name="scope">PrintTicketScope object denoting what area of the Xps Document the ticket pertains to (knowledge of this is taken elsewhere)</param>
        /// <returns>Validation results containing the ValidatedPrintTicket which is the result of merging the two print tickets.</returns>
        private static PrintTicket MergeAndValidatePrintTicket(PrintQueue printQueue, PrintTicket basePrintTicket, PrintTicket deltaPrintTicket, PrintTicketScope scope)
        {
            // When only one ticket is present it is returned without validation. When both are
            // null the result is null. If the merge throws, the unmerged base ticket is returned
            // and only the exception is logged.
            PrintTicket resultPrintTicket = (basePrintTicket != null) ? basePrintTicket : deltaPrintTicket;

            try
            {
                if ((basePrintTicket != null) && (deltaPrintTicket != null))
                {
                    // Scope tells the queue which level the ticket belongs to; the caller picks it
                    // from the event's ticket level.
                    ValidationResult mergeresults = printQueue.MergeAndValidatePrintTicket(basePrintTicket, deltaPrintTicket, scope);
                    if (mergeresults.ConflictStatus == ConflictStatus.ConflictResolved)
                    {
                        WriteAudit("MergeAndValidatePrintTicket reported that a conflict was resolved.");
                    }
                    // The raw XML of the base and delta tickets is logged only when both exist, so
                    // the trace shows exactly what went into each merge.
                    WriteAudit("Base print ticket: {0}", System.Text.Encoding.UTF8.GetString(basePrintTicket.GetXmlStream().ToArray()));
                    WriteAudit("Delta print ticket: {0}", System.Text.Encoding.UTF8.GetString(deltaPrintTicket.GetXmlStream().ToArray()));
                    resultPrintTicket = mergeresults.ValidatedPrintTicket;

                    WriteAudit("Validated print ticket: {0}", System.Text.Encoding.UTF8.GetString(resultPrintTicket.GetXmlStream().ToArray()));
                }
            }
            catch(Exception Exc)
            {
                WriteAudit("MergeAndValidatePrintTicket exception {0}", Exc);
            }

            if (resultPrintTicket != null)
            {
                WriteAudit("Resulting print ticket: {0}", System.Text.Encoding.UTF8.GetString(resultPrintTicket.GetXmlStream().ToArray()));
            }
            else
            {
                WriteAudit("Resulting print ticket is null.");
            }
            return resultPrintTicket;
        }


		/// <summary>
		/// Handle WritingPrintTicketRequired events.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private static void docWriter_WritingPrintTicketRequired(object sender, WritingPrintTicketRequiredEventArgs e)
        {
            PrintTicket resultPrintTicket = null;
			PrintTicketScope scope = PrintTicketScope.JobScope;

            // Without a FixedDocumentSequenceReader no level is merged, so resultPrintTicket stays
            // null and the handler returns without setting a ticket.
            if (m_eventContext.m_doc.FixedDocumentSequenceReader != null)
            {
                switch (e.CurrentPrintTicketLevel)
                {
                    case PrintTicketLevel.FixedDocumentSequencePrintTicket:
                        {
                            // The Xps Document is a FixedDocumentSequence.
                            WriteAudit("Job {0}", e.Sequence);

							// In the job scope the entire XpsDocument is the scope of the ticket.

                            // Remember the job-level PrintTicket.
							scope = PrintTicketScope.JobScope;

                            // Merge with default ticket and author delta print ticket.
                            resultPrintTicket = MergeAndValidatePrintTicket(
                                m_eventContext.m_printQueue,
                                m_eventContext.m_printQueue.DefaultPrintTicket,
                                m_eventContext.m_doc.FixedDocumentSequenceReader.PrintTicket,
								scope
                                );
                            if (resultPrintTicket != null)
                                m_eventContext.m_JobPrintTicket = resultPrintTicket;

                            break;

                        }
                    case PrintTicketLevel.FixedDocumentPrintTicket:
                        {
                            // The Xps Document is a FixedDocumentSequence.

                            WriteAudit("Document {0}", e.Sequence);

							// In the document scope, an individual FixedDocument is the scope of the ticket;
							scope = PrintTicketScope.DocumentScope;

                            // Merge with the last-remembered job-level merged print ticket.
                            m_eventContext.m_currentDoc = m_eventContext.m_doc.FixedDocumentSequenceReader.FixedDocuments[e.Sequence - 1];
                            if (m_eventContext.m_currentDoc == null)
                            {
                                resultPrintTicket = m_eventContext.m_JobPrintTicket;
                            }
                            else
                            {
                                resultPrintTicket = MergeAndValidatePrintTicket(
                                    m_eventContext.m_printQueue,
                                    m_eventContext.m_JobPrintTicket,
                                    m_eventContext.m_currentDoc.PrintTicket,
									scope
                                    );
                                if (resultPrintTicket != null)
                                    m_eventContext.m_DocPrintTicket = resultPrintTicket;
                            }

                            break;

                        }
                    case PrintTicketLevel.FixedPagePrintTicket:
                        {
                            // The Xps Document is a FixedDocumentSequence.
							// The current page's ticket is pertinent only to itself.

                            WriteAudit("Page {0}", e.Sequence);

							// In the page scope, the FixexPage of the current part is the scope of the ticket.
							scope = PrintTicketScope.PageScope;

                            // Merge with the document-level merged print ticket.
                            IXpsFixedPageReader currentPage = null;
                            if (m_eventContext.m_currentDoc != null)
                                currentPage = m_eventContext.m_currentDoc.FixedPages[e.Sequence - 1];
                            if (currentPage == null)
                                resultPrintTicket = m_eventContext.m_DocPrintTicket;
                            else
                                resultPrintTicket = MergeAndValidatePrintTicket(
                                    m_eventContext.m_printQueue,
                                    m_eventContext.m_DocPrintTicket,
                                    currentPage.PrintTicket,
									scope
                                    );

                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }

            // Returning here leaves e.CurrentPrintTicket as the writer supplied it, and the force
            // delta is not applied at this level.
            if (resultPrintTicket == null)
            {
                WriteAudit("setting null print ticket");
                return;
            }

            // Merge the above result with the global delta force print ticket.
            // The force ticket contains only the changes to apply.
            resultPrintTicket = MergeAndValidatePrintTicket(
                m_eventContext.m_printQueue,
                resultPrintTicket,
                m_eventContext.m_deltaForcePrintTicket,
				scope
                );

            // The grayscale fallback below writes OutputColor on the ticket already assigned, so
            // it changes what the writer receives.
            e.CurrentPrintTicket = resultPrintTicket;

            if (m_eventContext.m_details.TicketFlags.ForceMono)
            {
                if (OutputColor.Monochrome != resultPrintTicket.OutputColor)
                {
                    WriteAudit("Force mono failed.");

					// Grayscale is tried only when the merged ticket is not monochrome and the
					// cached capabilities list grayscale. A printer with no colour capabilities is
					// left unchanged.
					if ((m_eventContext.m_pcaps.OutputColorCapability.Count > 0) && (m_eventContext.m_pcaps.OutputColorCapability.Contains(OutputColor.Grayscale)))
					{
						WriteAudit("Will try grayscale.");
						e.CurrentPrintTicket.OutputColor = OutputColor.Grayscale;
					}
                }
            }

            // Duplex is checked only at job scope. A TwoSidedShortEdge result is not logged as a
            // failure, and nothing here changes the duplex setting.
            if (PrintTicketScope.JobScope == scope && m_eventContext.m_details.TicketFlags.ForceDuplexLongSide)
            {
                if (Duplexing.TwoSidedLongEdge != resultPrintTicket.Duplexing)
                {
                    if (Duplexing.TwoSidedShortEdge != resultPrintTicket.Duplexing)
                    {
                        WriteAudit("Force duplex failed.");
                    }
                }
            }
        }
    }
}
