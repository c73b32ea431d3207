using System.IO;
using System.Printing;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

namespace EvlaVo
{
    public partial class Program
    {
        /// <summary>
        /// Submit the XPS file through the queue's XpsDocumentWriter, whose print ticket events merge the job, document and page tickets with the force ticket.
        /// </summary>
        /// <param name="pq">Print Queue: the queue to add job to</param>
        /// <param name="d">Thread details: the XPS file, document name and ticket flags of the job</param>
        /// <param name="ptForce">The force delta print ticket, or null when nothing is forced</param>
        protected static void PrintWithDocumentWriter(PrintQueue pq, ThreadDetails d, PrintTicket ptForce)
        {
            using (XpsDocument doc = new XpsDocument(d.XPSFilename.FullName, FileAccess.Read))
            {
                // The ticket handlers read everything through this context, so it is filled before Write raises them.
                m_eventContext = new PrintTicketEventContext
                {
                    m_doc = doc,
                    m_details = d,
                    m_printQueue = pq,
                    m_pcaps = pq.GetPrintCapabilities(),
                    m_deltaForcePrintTicket = ptForce
                };

                // The job takes its name in the spooler from the queue's current job settings.
                pq.CurrentJobSettings.Description = d.DocumentName;

                XpsDocumentWriter docWriter = PrintQueue.CreateXpsDocumentWriter(pq);
                docWriter.WritingPrintTicketRequired += docWriter_WritingPrintTicketRequired;
                docWriter.WritingCancelled += docWriter_WritingCancelled;

                WriteAudit("Writing the fixed document sequence of [{0}].", d.XPSFilename.FullName);
                docWriter.Write(doc.GetFixedDocumentSequence());
            }
        }
    }
}
