/*
 * Runs on a timer and pulls the inbox items returned by InboxItemGetFirstItemToRead, handing each
 * one to a consumer agent chosen by its ContentClassName. Items stored as binary messages are
 * first resolved from the archive into UTF-8 text. One repository context and one business
 * transaction cover the whole pass and are disposed after the loop. An item whose archive file or
 * agent cannot be found is marked failed, persisted and reported as a warning. After an agent
 * processes an item flagged NotifyAtPersistence, the dispatcher is told to acknowledge the ids
 * that the agent returned.
 */
#region Usings

using AlneDex.Archive.Client;
using AlneDex.Communication.Dispatcher.Client;
using System;
using System.Collections.Generic;
using System.Text;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.WindowsServicesBase.Jobs;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.Communication.Library.ConsumerAgent;

#endregion

namespace AlneDex.Communication.ConsumerJob.Service
{
    #region Namespaces

    #endregion

    public class ConsumerJob : TimedSelfMonitoringJob
    {
        #region Methods

        /// <summary>
        /// Runs one timer pass. When the query returns no items, no context or transaction is
        /// opened at all.
        /// </summary>
        protected override void ExecuteInternal()
        {
            EntityList<InboxItem> itemsToProcess = InboxItemGenerated.Repository.InboxItemGetFirstItemToRead();

            if (itemsToProcess.Count > 0)
            {
                using (RepositoryContext context = new RepositoryContext())
                {
                    const string transactionName = "AlneDex.Communications.ReceiverService.DeliverMessage";
                    // The transaction is created once before the loop and disposed in finally. An
                    // exception from any item leaves the foreach, so the remaining items in this
                    // pass are not processed, but the transaction is still disposed.
                    BusinessTransaction transaction = new BusinessTransaction(transactionName, new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode }, new ProcessInfo());

                    try
                    {
                        foreach (InboxItem itemToRead in itemsToProcess)
                        {

                            // For binary messages ContentData holds an archive file id, not the
                            // payload. The bytes are fetched, decoded as UTF-8 and written back
                            // with OriginalContentType restored, then persisted, so the agent
                            // receives a text item.
                            if (itemToRead.ContentType == ContentTypeEnum.BinaryMessage)
                            {
                                ClientArchive clientArchive = new ClientArchive();
                               
                                UTF8Encoding encodingUTF8 = new UTF8Encoding();
                                byte[] binaryMessage = clientArchive.RetrieveNIEData(itemToRead.ContentData);
                                // A null result means the archive has no file for that id. The
                                // item is failed with an error naming the id, and continue skips
                                // the agent call for it.
                                if (binaryMessage == null)
                                {
                                    itemToRead.SetFailedStateToItem();
                                    itemToRead.ErrorMessage = ("Could not find file with fileid " + itemToRead.ContentData);
                                    itemToRead.Persist();
                                    WriteEventEntry(Fenlalio.CommonLibrary.WindowsServicesBase.Reporting.ReportType.Warning, itemToRead.ErrorMessage, JobName);
                                    continue;
                                }
                                itemToRead.ContentData = encodingUTF8.GetString(binaryMessage);
                                itemToRead.ContentType = itemToRead.OriginalContentType.Value;
                                itemToRead.Persist();
                            }
                            

                            // A null agent means the factory has nothing registered for this
                            // content class; that case is handled in the else branch.
                            Fenlalio.Communication.Library.ConsumerAgent.IConsumerAgent agent = ConsumerAgentFactory.GetConsumerAgent(itemToRead.ContentClassName);
                            List<Guid> newGuids;
                            if (agent != null)
                            {
                                // The agent reports the ids it created through newGuids, and only
                                // those ids are acknowledged below.
                                agent.Process(itemToRead, true, out newGuids);
                                if (itemToRead.AcknowledgeType == AcknowledgeTypeEnum.NotifyAtPersistence)
                                {
                                    ClientDispatcher dispatcher = new ClientDispatcher();
                                    dispatcher.AcknowledgeRecipients(newGuids, AcknowledgeTypeEnum.NotifyAtPersistence);
                                }

                            }
                            else
                            {
                                // This branch sets no error message of its own, so the warning
                                // logs whatever ErrorMessage the item already holds.
                                itemToRead.SetFailedStateToItem();
                                itemToRead.Persist();
                                WriteEventEntry(Fenlalio.CommonLibrary.WindowsServicesBase.Reporting.ReportType.Warning, itemToRead.ErrorMessage, JobName);
                            }
                        }
                    }
                    finally
                    {
                        if (transaction != null)
                        { transaction.Dispose(); }
                    }
                }
            }
        }
        

        /// <summary>
        /// Copies the entities into a new List in their original order; for example, three
        /// addresses give a list of three. A null input returns null, not an empty list.
        /// </summary>
        private List<CommunicationAddress> Transform(EntityList<CommunicationAddress> list)
        {
            List<CommunicationAddress> result = null;
            if (list != null)
            {
                result = new List<CommunicationAddress>();
                foreach (CommunicationAddress item in list)
                {
                    result.Add(item);
                }
            }
            return result;
        }

        #endregion
    }
}
