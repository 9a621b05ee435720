-- The tables that the alert service reads and writes. Enum columns hold the enum's number:
-- ItemType: 0 Defect, 1 Feature, 2 Task, 3 Incident; UserType: 0 Manager/Engineer, 1 Customer,
-- 2 External/SpecificEmail; TriggerType: 0 Filter, 1 Time, 2 FieldChange; AlertItemType: 0 Item,
-- 1 Filter; TemplateType: 0 Item, 1 Notification; DetailType: 0 Alert, 1 NotificationFieldChangeAlert;
-- MessageType: 0 Text, 1 Html. A negative NotificationListDetails.UserId names a token:
-- -1 AssignedTo, -2 CreatedBy, -3 LastUpdatedBy, -4 ReportedBy, -5 ReportedByCustomerContact.
CREATE TABLE Users (UserId serial PRIMARY KEY, FirstName text, LastName text, Email text);
CREATE TABLE CustomerContacts (CustomerContactId serial PRIMARY KEY, FirstName text, LastName text, Email text);

-- One table per item type, each with the same columns: Defects (DefectId), Features, Tasks, Incidents.
DO $$
DECLARE itemType text;
BEGIN
    FOREACH itemType IN ARRAY ARRAY['Defect', 'Feature', 'Task', 'Incident'] LOOP
        EXECUTE format('CREATE TABLE %1$ss (%1$sId serial PRIMARY KEY, Name text, Status text,
            AssignedToId integer NOT NULL DEFAULT 0, CreatedById integer NOT NULL DEFAULT 0, LastUpdatedById integer NOT NULL DEFAULT 0,
            ReportedById integer NOT NULL DEFAULT 0, ReportedByCustomerContactId integer NOT NULL DEFAULT 0,
            LastUpdatedDateTime timestamp NOT NULL DEFAULT localtimestamp)', itemType);
    END LOOP;
END $$;

CREATE TABLE Fields (FieldId serial PRIMARY KEY, ItemType integer NOT NULL, Label text NOT NULL, ColumnName text NOT NULL);

CREATE TABLE Filters (FilterId serial PRIMARY KEY, Name text);
CREATE TABLE FilterCriteria (FilterCriteriaId serial PRIMARY KEY, FilterId integer NOT NULL REFERENCES Filters,
    ColumnName text NOT NULL, Operator text NOT NULL, Value text NOT NULL);

CREATE TABLE NotificationLists (NotificationListId serial PRIMARY KEY, Name text);
CREATE TABLE NotificationListDetails (NotificationListDetailId serial PRIMARY KEY, NotificationListId integer NOT NULL REFERENCES NotificationLists,
    UserType integer NOT NULL, UserId integer NOT NULL DEFAULT 0, EmailAddress text);

CREATE TABLE EmailTemplates (EmailTemplateId serial PRIMARY KEY, TemplateType integer NOT NULL, UserType integer NOT NULL,
    ItemType integer NOT NULL, DetailType integer NOT NULL, EmailFrom text, EmailSubject text NOT NULL DEFAULT '',
    EmailBody text NOT NULL DEFAULT '', MessageType integer NOT NULL DEFAULT 0);

CREATE TABLE Alerts (AlertId serial PRIMARY KEY, Name text NOT NULL, UserId integer NOT NULL DEFAULT 0, ItemType integer NOT NULL DEFAULT 0,
    TriggerType integer NOT NULL, TriggerDetailsXML text, AlertItemType integer NOT NULL DEFAULT 0, AlertItemId integer NOT NULL DEFAULT 0,
    NotificationListId integer NOT NULL DEFAULT 0, RefreshInterval integer NOT NULL DEFAULT 60,
    LastRefreshDateTime timestamp NOT NULL DEFAULT '2000-01-01', RunProcess boolean NOT NULL DEFAULT false,
    ProcessPath text, ProcessArguments text, Locked boolean NOT NULL DEFAULT false);
CREATE TABLE AlertItems (AlertId integer NOT NULL, ItemId integer NOT NULL, EmailAddress text NOT NULL);

CREATE TABLE FieldChangeAlertQueue (FieldChangeAlertQueueId serial PRIMARY KEY, AlertId integer NOT NULL, ItemId integer NOT NULL,
    ItemType integer NOT NULL DEFAULT 0, AlertDetailsXML text, Locked boolean NOT NULL DEFAULT false);
