// Stand-in for the shared framework's entities and data access: the inbox item and its repository
// on PostgreSQL (through Npgsql), the entity list, the repository context and the business
// transaction.
#region Usings

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities.Iterators;
using Npgsql;

#endregion

namespace Fenlalio.CommonLibrary.Collections
{
    public class EntityList<T> : List<T>
    {
    }
}

namespace Fenlalio.CommonLibrary.Entities.Iterators
{
    public class EntityIdListDataRecord : List<Guid>
    {
    }
}

namespace Fenlalio.CommonLibrary.Entities
{
    public class RepositoryContext : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Fenlalio.CommonLibrary.BusinessTransactions
{
    public class ApplicationInfo
    {
        public string ClientApplicationName { get; set; }

        public DateTime ClientApplicationDateTime { get; set; }
    }

    public class SessionInfo
    {
        public string ResponsibleUser { get; set; }

        public string LoggedCompanyCode { get; set; }
    }

    public class ProcessInfo
    {
    }

    public class BusinessTransaction : IDisposable
    {
        public BusinessTransaction(string name, ApplicationInfo applicationInfo, SessionInfo sessionInfo, ProcessInfo processInfo)
        {
        }

        public bool SystemTransaction { get; set; }

        public void Dispose()
        {
        }
    }
}

namespace Fenlalio.CommonLibrary.Entities.Communications
{
    public enum InboxStateEnum
    {
        ToRead,
        InProcess,
        Read,
        Failed
    }

    public enum ContentTypeEnum
    {
        XmlMessage,
        BinaryMessage
    }

    public enum AcknowledgeTypeEnum
    {
        None,
        NotifyAtPersistence
    }

    public class CommunicationAddress
    {
    }

    public class InboxItemGenerated
    {
        public static InboxItemRepositoryGenerated Repository { get; set; } = new InboxItemRepositoryGenerated();

        public Guid Id { get; set; } = Guid.NewGuid();

        public InboxStateEnum State { get; set; }

        public ContentTypeEnum ContentType { get; set; }

        public ContentTypeEnum? OriginalContentType { get; set; }

        public AcknowledgeTypeEnum AcknowledgeType { get; set; }

        public string ContentClassName { get; set; }

        public string ContentData { get; set; }

        public string ErrorMessage { get; set; }

        public int VersionNumber { get; set; }
    }

    public class InboxItem : InboxItemGenerated
    {
        /// <summary>
        /// Inserts a new item, or updates the stored one while its version is this item's, then
        /// takes the stored version; a stale version throws.
        /// </summary>
        public void Persist()
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                { "Id", Id },
                { "State", (int)State },
                { "ContentType", (int)ContentType },
                { "OriginalContentType", (int?)OriginalContentType },
                { "AcknowledgeType", (int)AcknowledgeType },
                { "ContentClassName", ContentClassName },
                { "ContentData", ContentData },
                { "ErrorMessage", ErrorMessage },
                { "VersionNumber", VersionNumber }
            };
            string columns = string.Join(", ", parameters.Keys);
            string values = "@" + string.Join(", @", parameters.Keys);
            string sql = "INSERT INTO InboxItem (" + columns + ") VALUES (" + values + ") ON CONFLICT (Id) DO UPDATE SET (" + columns + ") = (" +
                values.Replace("@VersionNumber", "InboxItem.VersionNumber + 1") + ") WHERE InboxItem.VersionNumber = @VersionNumber RETURNING VersionNumber";
            using (NpgsqlCommand command = InboxItemRepositoryGenerated.CreateCommand(sql, parameters))
            using (command.Connection)
            {
                object storedVersion = command.ExecuteScalar();
                if (storedVersion == null)
                {
                    throw new DBConcurrencyException("Inbox item " + Id + " is no longer at version " + VersionNumber);
                }
                VersionNumber = (int)storedVersion;
            }
        }

        public void SetFailedStateToItem()
        {
            State = InboxStateEnum.Failed;
            ErrorMessage = "No consumer agent for content class " + ContentClassName;
        }
    }

    public class InboxItemRepositoryGenerated
    {
        public EntityList<InboxItem> GetCustomList(IDictionary<string, object> parameters, string queryName)
        {
            return Read("SELECT * FROM " + queryName + "(@" + string.Join(", @", parameters.Keys) + ")", parameters);
        }

        public EntityList<InboxItem> InboxItemGetFirstItemToRead()
        {
            return Read("SELECT * FROM InboxItemGetFirstItemToRead()", new Dictionary<string, object>());
        }

        public void InboxItemUpdateItemState(EntityIdListDataRecord ids, InboxStateEnum state)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("Ids", ids.ToArray());
            parameters.Add("State", (int)state);
            using (NpgsqlCommand command = CreateCommand("SELECT InboxItemUpdateItemState(@Ids, @State)", parameters))
            using (command.Connection)
            {
                command.ExecuteNonQuery();
            }
        }

        internal static NpgsqlCommand CreateCommand(string sql, IDictionary<string, object> parameters)
        {
            NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["Inbox"].ConnectionString);
            connection.Open();
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }
            return command;
        }

        private static EntityList<InboxItem> Read(string sql, IDictionary<string, object> parameters)
        {
            EntityList<InboxItem> items = new EntityList<InboxItem>();
            using (NpgsqlCommand command = CreateCommand(sql, parameters))
            using (command.Connection)
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    InboxItem item = new InboxItem();
                    item.Id = (Guid)reader["Id"];
                    item.State = (InboxStateEnum)reader["State"];
                    item.ContentType = (ContentTypeEnum)reader["ContentType"];
                    item.OriginalContentType = (ContentTypeEnum?)(reader["OriginalContentType"] as int?);
                    item.AcknowledgeType = (AcknowledgeTypeEnum)reader["AcknowledgeType"];
                    item.ContentClassName = reader["ContentClassName"] as string;
                    item.ContentData = reader["ContentData"] as string;
                    item.ErrorMessage = reader["ErrorMessage"] as string;
                    item.VersionNumber = (int)reader["VersionNumber"];
                    items.Add(item);
                }
            }
            return items;
        }
    }
}
