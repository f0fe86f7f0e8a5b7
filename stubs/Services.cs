// Stand-ins for the outside services: the archive, the dispatcher, the entity deserializer with a
// stand-in entity, and the consumer agents.
#region Usings

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Communications;

#endregion

namespace AlneDex.Archive.Client
{
    public class ClientArchive
    {
        /// <summary>
        /// The bytes of the archived file fileId, or null when there is no such file.
        /// </summary>
        public byte[] RetrieveNIEData(string fileId)
        {
            string path = Path.Combine(ConfigurationManager.AppSettings["ArchiveFolder"], fileId);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }
}

namespace AlneDex.Communication.Dispatcher.Client
{
    public class ClientDispatcher
    {
        public void AcknowledgeRecipients(List<Guid> guids, AcknowledgeTypeEnum acknowledgeType)
        {
            foreach (Guid guid in guids)
            {
                Console.WriteLine("Acknowledged " + guid + " (" + acknowledgeType + ")");
            }
        }
    }
}

namespace Fenlalio.CommonLibrary.Entities
{
    public static class BaseEntityDeserializer
    {
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        public static void AddAssemblyTypes(Assembly assembly)
        {
            foreach (Type type in assembly.GetExportedTypes())
            {
                types[type.Name] = type;
            }
        }

        public static Type GetEntityType(string className)
        {
            Type type;
            types.TryGetValue(className ?? string.Empty, out type);
            return type;
        }
    }
}

namespace Fenlalio.CommonLibrary.Entities.Vortalreceiver
{
    public class FenlalioPackage
    {
    }
}

namespace Fenlalio.Communication.Library.ConsumerAgent
{
    public interface IConsumerAgent
    {
        void Process(InboxItem item, bool persist, out List<Guid> newGuids);
    }

    public static class ConsumerAgentFactory
    {
        public static IConsumerAgent GetConsumerAgent(string className)
        {
            Type entityType = BaseEntityDeserializer.GetEntityType(className);
            return entityType == null ? null : new EntityConsumerAgent(entityType);
        }
    }

    /// <summary>
    /// Deserializes an item's XML content into its entity type and gives the new entity an id.
    /// </summary>
    internal class EntityConsumerAgent : IConsumerAgent
    {
        private readonly Type entityType;

        public EntityConsumerAgent(Type entityType)
        {
            this.entityType = entityType;
        }

        public void Process(InboxItem item, bool persist, out List<Guid> newGuids)
        {
            new XmlSerializer(entityType).Deserialize(new StringReader(item.ContentData));
            newGuids = new List<Guid>();
            newGuids.Add(Guid.NewGuid());
            if (persist)
            {
                item.State = InboxStateEnum.Read;
                item.Persist();
            }
        }
    }
}
