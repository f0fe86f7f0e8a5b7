/*
 * Processes inbox items through a worker pool. GetNextItems claims a batch of items and
 * ExecuteItem processes them one at a time, each call under its own repository context and a
 * system business transaction. Claiming runs under a lock on the InboxItem type, which serialises
 * claim calls within this process. Each claimed item is set to InProcess, both on the returned
 * entities and through one bulk state update. Per-item work matches the timed job: archive-backed
 * binary content becomes text, an agent chosen by content class processes the item, and
 * NotifyAtPersistence items have their new ids acknowledged.
 */
#region Usings

using AlneDex.Archive.Client;
using AlneDex.Communication.Dispatcher.Client;
using System;
using System.Collections.Generic;
using System.Text;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Entities.Iterators;
using Fenlalio.CommonLibrary.WindowsServicesBase.Jobs;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.WindowsServicesBase.Reporting;
using Fenlalio.Communication.Library.ConsumerAgent;

#endregion

namespace AlneDex.Communication.ConsumerJob.Service
{
    #region Namespaces

    #endregion

    public class PooledConsumerJob : SelfMonitoringPooledAgentJob<InboxItem>
    {
        public PooledConsumerJob()
        {
        }

        /// <summary>
        /// This override does no recovery work, so nothing here touches items already marked
        /// InProcess.
        /// </summary>
        protected override void RecoverItems()
        {
           
        }

        /// <summary>
        /// A null item throws before any repository context or transaction is created.
        /// </summary>
        protected override void ExecuteItem(InboxItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            using (RepositoryContext context = new RepositoryContext())
            {
                const string transactionName = "AlneDex.Communications.PooledConsumerJob.ConsumeItem";
                BusinessTransaction transaction = new BusinessTransaction(transactionName, new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode }, new ProcessInfo());

                try
                {
                    // The transaction is flagged as a system transaction before any persistence
                    // happens inside it.
                    transaction.SystemTransaction = true;

                    if (item.ContentType == ContentTypeEnum.BinaryMessage)
                    {
                        ClientArchive clientArchive = new ClientArchive();
                        UTF8Encoding encodingUTF8 = new UTF8Encoding();
                        byte[] binaryMessage = clientArchive.RetrieveNIEData(item.ContentData);
                        // A missing archive file fails the item and returns early. The finally
                        // block still disposes the transaction.
                        if (binaryMessage == null)
                        {
                            item.SetFailedStateToItem();
                            item.ErrorMessage = ("Could not find file with fileid " + item.ContentData);
                            item.Persist();
                            WriteEventEntry(ReportType.Warning, item.ErrorMessage, JobName);
                            return;
                        }
                        item.ContentData = encodingUTF8.GetString(binaryMessage);
                        item.ContentType = item.OriginalContentType.Value;
                        item.Persist();
                    }

                    // A null agent means no consumer is registered for this content class; the
                    // item is then failed in the else branch.
                    Fenlalio.Communication.Library.ConsumerAgent.IConsumerAgent agent = ConsumerAgentFactory.GetConsumerAgent(item.ContentClassName);
                    List<Guid> newGuids;
                    if (agent != null)
                    {
                        // Only the ids the agent reports through newGuids are passed to the
                        // acknowledgement.
                        agent.Process(item, true, out newGuids);
                        if (item.AcknowledgeType == AcknowledgeTypeEnum.NotifyAtPersistence)
                        {
                            ClientDispatcher dispatcher = new ClientDispatcher();
                            dispatcher.AcknowledgeRecipients(newGuids, AcknowledgeTypeEnum.NotifyAtPersistence);
                        }

                    }
                    else
                    {
                        item.SetFailedStateToItem();
                        item.Persist();
                        // The warning logs the item's existing ErrorMessage, because this branch
                        // does not set one.
                        WriteEventEntry(ReportType.Warning, item.ErrorMessage, JobName);
                    }
                }
                finally
                {
                    if (transaction != null)
                    { transaction.Dispose(); }
                }
            }
        }

        /// <summary>
        /// The batch size reaches the named query QueryName through GetParameters. A null or empty
        /// result is returned unchanged, and no update is made.
        /// </summary>
        protected override IList<InboxItem> GetNextItems(int maximumNumberOfItems)
        {
            EntityList<InboxItem> itemsToRead = null;

            // The lock is on the InboxItem type object, so any code in the process that locks on
            // the same type waits here too.
            lock (typeof(InboxItem))
            {
                using (RepositoryContext context = new RepositoryContext())
                {
                    const string transactionName = "AlneDex.Communications.PooledConsumerJob.GetItemsToProcess";

                    BusinessTransaction transaction = new BusinessTransaction(transactionName, new ApplicationInfo { ClientApplicationName = CommonSettings.ApplicationName, ClientApplicationDateTime = DateTime.UtcNow }, new SessionInfo { ResponsibleUser = CommonSettings.SystemUserCode, LoggedCompanyCode = CommonSettings.SystemCompanyCode }, new ProcessInfo());

                    try
                    {
                        transaction.SystemTransaction = true;

                        itemsToRead = InboxItemGenerated.Repository.GetCustomList(GetParameters(maximumNumberOfItems), QueryName);

                        if (itemsToRead != null && itemsToRead.Count > 0)
                        {
                            EntityIdListDataRecord idList = new EntityIdListDataRecord();

                            // Ids are gathered for the bulk update. The in-memory entities are
                            // given the InProcess state and a version one higher, so an item read
                            // at version 4 is returned as version 5.
                            foreach (InboxItem item in itemsToRead)
                            {
                                idList.Add(item.Id);
                                item.State = InboxStateEnum.InProcess;
                                item.VersionNumber += 1;
                            }

                            // A single bulk update marks every claimed id InProcess, instead of
                            // persisting each entity separately.
                            InboxItemGenerated.Repository.InboxItemUpdateItemState(idList, InboxStateEnum.InProcess);
                        }
                    }
                    finally
                    {
                        if (transaction != null)
                        { transaction.Dispose(); }
                    }
                }
            }
            return itemsToRead;
        }
    }
}
