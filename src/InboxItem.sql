-- The inbox. State: 0 ToRead, 1 InProcess, 2 Read, 3 Failed. ContentType and OriginalContentType:
-- 0 XmlMessage, 1 BinaryMessage. AcknowledgeType: 0 None, 1 NotifyAtPersistence.
CREATE TABLE IF NOT EXISTS InboxItem (
    Id uuid PRIMARY KEY,
    State integer NOT NULL DEFAULT 0,
    ContentType integer NOT NULL,
    OriginalContentType integer,
    AcknowledgeType integer NOT NULL DEFAULT 0,
    ContentClassName text,
    ContentData text,
    ErrorMessage text,
    VersionNumber integer NOT NULL DEFAULT 0,
    ReceivedTime timestamp NOT NULL DEFAULT now()
);

CREATE OR REPLACE FUNCTION InboxItemGetItemsToProcess(MaximumNumberOfItems integer) RETURNS SETOF InboxItem AS $$
    SELECT * FROM InboxItem WHERE State = 0 ORDER BY ReceivedTime LIMIT MaximumNumberOfItems;
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION InboxItemGetFirstItemToRead() RETURNS SETOF InboxItem AS $$
    SELECT * FROM InboxItem WHERE State = 0 ORDER BY ReceivedTime;
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION InboxItemUpdateItemState(ItemIds uuid[], NewState integer) RETURNS void AS $$
    UPDATE InboxItem SET State = NewState, VersionNumber = VersionNumber + 1 WHERE Id = ANY(ItemIds);
$$ LANGUAGE sql;
