/*
 * Names every state a dungeon hover countdown can show, including each hold reason.
 */
namespace CyriBex.Dungeons
{
    public enum DungeonCountdown
    {
        Hidden, Day, Days, Hour, Hours, Empty, Property, Due, Paused,
        Away, LooseItem, OpenChest, DaysHours, Grave, Pet, Progression, SharedChest
    }
}
