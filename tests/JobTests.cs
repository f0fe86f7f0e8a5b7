/*
 * Integration tests that seed a PostgreSQL InboxItem table through InboxItem.Persist, run a
 * consumer job and compare each stored row and the captured console output with expected text. Run
 * polls until count rows are in state 2 or 3 (Read or Failed, as Persist stores the enum) or 30
 * seconds pass. Stored reads each row back as one line of text. xUnit builds a new instance for
 * each test, so the constructor empties the table before every test.
 */
#region Usings

using System;
using System.Configuration;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Entities.Vortalreceiver;
using Fenlalio.CommonLibrary.WindowsServicesBase.DebugableJob;
using Npgsql;
using Xunit;

#endregion

namespace AlneDex.Communication.ConsumerJob.Service.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The root element matches the FenlalioPackage type name, so XmlSerializer can read it
        /// into that type.
        /// </summary>
        private const string Package = "<FenlalioPackage />";

        public JobTests()
        {
            // Registers the package types so the class name FenlalioPackage resolves, while
            // UnknownPackage does not.
            BaseEntityDeserializer.AddAssemblyTypes(typeof(FenlalioPackage).Assembly);
            Query("DELETE FROM InboxItem", Guid.Empty);
        }

        [Fact]
        public void PooledJobHandlesEachKindOfItem()
        {
            // The archive reads files from this folder by file id, so package.xml exists and
            // missing.xml does not.
            string archiveFolder = ConfigurationManager.AppSettings["ArchiveFolder"];
            Directory.CreateDirectory(archiveFolder);
            File.WriteAllText(Path.Combine(archiveFolder, "package.xml"), Package);
            InboxItem acknowledged = Add(ContentTypeEnum.XmlMessage, null, AcknowledgeTypeEnum.NotifyAtPersistence, "FenlalioPackage", Package);
            InboxItem unacknowledged = Add(ContentTypeEnum.XmlMessage, null, AcknowledgeTypeEnum.None, "FenlalioPackage", Package);
            InboxItem archived = Add(ContentTypeEnum.BinaryMessage, ContentTypeEnum.XmlMessage, AcknowledgeTypeEnum.NotifyAtPersistence, "FenlalioPackage", "package.xml");
            InboxItem notArchived = Add(ContentTypeEnum.BinaryMessage, ContentTypeEnum.XmlMessage, AcknowledgeTypeEnum.None, "FenlalioPackage", "missing.xml");
            InboxItem unknownClass = Add(ContentTypeEnum.XmlMessage, null, AcknowledgeTypeEnum.NotifyAtPersistence, "UnknownPackage", "<UnknownPackage />");
            InboxItem noOriginalType = Add(ContentTypeEnum.BinaryMessage, null, AcknowledgeTypeEnum.NotifyAtPersistence, "FenlalioPackage", "package.xml");

            // Waits for five finished rows: every item except noOriginalType, which the assertions
            // expect to stay InProcess.
            string output = Run(new PooledConsumerJob(), 5);

            // Each expected line is state, content type, version, content and error. Versions
            // count the updates after the insert at 0, so "2 0 2" means Read, XmlMessage and two
            // updates.
            Assert.Equal("2 0 2 " + Package, Stored(acknowledged));
            Assert.Equal("2 0 2 " + Package, Stored(unacknowledged));
            // The archived item ends as XmlMessage, with the archive file's XML in place of its
            // file id, after three updates.
            Assert.Equal("2 0 3 " + Package, Stored(archived));
            Assert.Equal("3 1 2 missing.xml Could not find file with fileid missing.xml", Stored(notArchived));
            Assert.Equal("3 0 2 <UnknownPackage /> No consumer agent for content class UnknownPackage", Stored(unknownClass));
            Assert.Equal("1 1 1 package.xml", Stored(noOriginalType));
            // Only the two NotifyAtPersistence items that end Read are acknowledged; unknownClass
            // and noOriginalType are not.
            Assert.Equal(2, Regex.Matches(output, @"Acknowledged .* \(NotifyAtPersistence\)").Count);
            Assert.Contains("Warning PooledConsumerJob: Could not find file with fileid missing.xml", output);
            Assert.Contains("Warning PooledConsumerJob: No consumer agent for content class UnknownPackage", output);
        }

        [Fact]
        public void ConsumerJobHandlesItemsToReadInSequence()
        {
            InboxItem notArchived = Add(ContentTypeEnum.BinaryMessage, ContentTypeEnum.XmlMessage, AcknowledgeTypeEnum.None, "FenlalioPackage", "missing.xml");
            InboxItem handled = Add(ContentTypeEnum.XmlMessage, null, AcknowledgeTypeEnum.None, "FenlalioPackage", Package);
            InboxItem unknownClass = Add(ContentTypeEnum.XmlMessage, null, AcknowledgeTypeEnum.None, "UnknownPackage", "<UnknownPackage />");

            Run(new ConsumerJob(), 3);

            Assert.Equal("3 1 1 missing.xml Could not find file with fileid missing.xml", Stored(notArchived));
            Assert.Equal("2 0 1 " + Package, Stored(handled));
            Assert.Equal("3 0 1 <UnknownPackage /> No consumer agent for content class UnknownPackage", Stored(unknownClass));
        }

        private static InboxItem Add(ContentTypeEnum contentType, ContentTypeEnum? originalContentType, AcknowledgeTypeEnum acknowledgeType, string contentClassName, string contentData)
        {
            InboxItem item = new InboxItem { ContentType = contentType, OriginalContentType = originalContentType, AcknowledgeType = acknowledgeType, ContentClassName = contentClassName, ContentData = contentData };
            // Persist inserts the new item at version 0 with state ToRead, the default enum value.
            item.Persist();
            return item;
        }

        /// <summary>
        /// Returns what the job wrote to the console. If the deadline passes first, the job is
        /// still stopped and the caller's assertions report the unfinished rows.
        /// </summary>
        private static string Run(IDebugableJob job, int count)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // The writer is synchronized because the job's threads write to the console
            // concurrently. The finally block restores the original writer even when the job
            // throws.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                job.StartJob();
                DateTime deadline = DateTime.Now.AddSeconds(30);
                while (Convert.ToInt32(Query("SELECT count(*) FROM InboxItem WHERE State IN (2, 3)", Guid.Empty)) < count && DateTime.Now < deadline)
                {
                    Thread.Sleep(100);
                }
                job.StopJob();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// The stored state, content type (the codes of src/InboxItem.sql), version, content and error.
        /// </summary>
        private static string Stored(InboxItem item)
        {
            // PostgreSQL's concat_ws skips NULL values, so a row without an error message has no
            // trailing space. The cast gives null when no row matches.
            return (string)Query("SELECT concat_ws(' ', State, ContentType, VersionNumber, ContentData, ErrorMessage) FROM InboxItem WHERE Id = @Id", item.Id);
        }

        private static object Query(string sql, Guid id)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["Inbox"].ConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("Id", id);
                // ExecuteScalar gives the first column of the first row, which is enough for
                // count(*) and for the row text from Stored.
                return command.ExecuteScalar();
            }
        }
    }
}
