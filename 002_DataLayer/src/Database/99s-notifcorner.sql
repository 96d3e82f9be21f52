-- 99s-notifcorner.sql: a mobile user's notification corner, dallelix_PushNotificationCorner# (RestAPI ODataConstants,
-- RestAPIExtensions.CheckIsNotificationDataSource): each row a notification and the employee (RecId) it is for. DELETE
-- api/odata/mobiledevice/dallelix_PushNotificationCorners (MobileDeviceController.DeleteUserNotifications) answered 404
-- "No service for type 'Microsoft.OData.Edm.IEdmModel' has been registered." without the object; the notification corner
-- (HEAT.WebUI.PushNotification.NotificationCorner) clears the signed-in employee's rows.
CREATE TABLE IF NOT EXISTS dallelix_pushnotificationcorner (
    recid citext PRIMARY KEY,
    createdby citext,
    createddatetime timestamp,
    lastmodby citext,
    lastmoddatetime timestamp,
    dallelix_message citext,
    dallelix_emplink citext
);
CREATE INDEX IF NOT EXISTS dallelix_pushnotificationcorner_emplink ON dallelix_pushnotificationcorner (dallelix_emplink);

INSERT INTO frs_def_tables (tableref, tablename, designername, displayname, definition, lastmodified, modifiedby)
VALUES ('dallelix_PushNotificationCorner#', 'dallelix_PushNotificationCorner', 'dallelix_PushNotificationCorner', 'Push Notification Corner',
    (catalog2_tabledef('dallelix_PushNotificationCorner#', 'dallelix_PushNotificationCorner', 'Push Notification Corner',
        '[["RecId","Text",32],["CreatedBy","Text",254],["CreatedDateTime","DateTime",0],["LastModBy","Text",254],["LastModDateTime","DateTime",0],
          ["dallelix_Message","Text",0],["dallelix_EmpLink","Text",32]]', '{}')::jsonb || '{"DisplayFieldRef":"dallelix_Message"}'::jsonb)::text,
    '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (tableref) DO NOTHING;

INSERT INTO frs_def_rules (tableref, definition, lastmodified, modifiedby)
VALUES ('dallelix_PushNotificationCorner#', '{"Id":"dallelix_PushNotificationCorner#","TableRef":"dallelix_PushNotificationCorner#","Revision":0,"LastModified":"0001-01-01T00:00:00Z","AutoFill":{},"BeforeSaveValues":[],"DefaultValues":[],"ReadOnlyExpressions":{},"RequiredExpressions":{},"RegExValidationRules":{},"ReadOnlyDisabled":{},"RequiredDisabled":{},"ReadOnlyStrict":{},"ValidationOnSave":[],"TenantMetaRevision":0}',
    '2026-01-01 00:00:00', 'Admin')
ON CONFLICT (tableref) DO NOTHING;

SELECT seed_all_ops_permissions(ARRAY['dallelix_PushNotificationCorner#']);
