/*
 * Help topics; an uninitialized HelpTopic equals Overview, value zero.
 */
namespace VelsaNia.Engine.Resources;

public enum HelpTopic
{
    Overview, Backup, Restore, RescueMedium, Schedule
}
