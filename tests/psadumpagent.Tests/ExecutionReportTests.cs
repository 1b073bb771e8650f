/*
 * Checks how a single warning shapes the execution-result XML that DumpEnv.writeExecuteResult
 * writes: both the returned and the written status are "warnings", and the warning appears as a
 * message of severity warning. It also checks that a null or empty session folder still yields a
 * status, with the failed flag still giving "error".
 */
using System.IO;
using System.Xml;
using Xunit;

namespace psadumpagent.Tests
{
    public class ExecutionReportTests
    {
        [Fact]
        public void WarningGivesWarningsStatusAndNamesTheMessage()
        {
            DumpEnv env = Host.NewDumpEnv();
            env.addWarning("Mailbox of info@example.com skipped");

            string status = DumpEnv.writeExecuteResult(env.Params.m_sessionPath, false, "result.xml");

            Assert.Equal("warnings", status);
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(env.Params.m_sessionPath, "result.xml"));
            Assert.Equal("warnings", doc.DocumentElement.GetAttribute("status"));
            XmlElement message = (XmlElement)doc.SelectSingleNode("/execution-result/object/message");
            Assert.Equal("warning", message.GetAttribute("severity"));
            Assert.Equal("Mailbox of info@example.com skipped", message.SelectSingleNode("description").InnerText);
        }

        [Fact]
        public void WithoutSessionFolderFailedRunIsErrorAndWarningIsWarnings()
        {
            DumpEnv env = Host.NewDumpEnv();
            env.addWarning("Mailbox of info@example.com skipped");

            // A null or empty session folder still returns the status; a recorded warning gives
            // "warnings", and failed gives "error".
            Assert.Equal("warnings", DumpEnv.writeExecuteResult(null, false, "result.xml"));
            Assert.Equal("error", DumpEnv.writeExecuteResult("", true, "result.xml"));
        }
    }
}
