/*
 * Tags the singleton entity whose Notification buffer NotificationSystem keeps and updates.
 */
using Unity.Entities;

public struct NotificationList : IComponentData
{
}
