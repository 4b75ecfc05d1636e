/*
 * Enumerations for dungeon resets: whether contents are kept or blocked, which hold defers a
 * reset, and which part of a dungeon is renewed.
 */
namespace CyriBex.Dungeons
{
    public enum DungeonContentAction
    {
        Keep,
        Block,
    }

    public enum DungeonHold
    {
        None,
        Occupied,
        Away,
        Property,
        Paused,
        LooseItem,
        OpenChest,
        Grave,
        Pet,
        Progression,
        SharedChest,
    }

    public enum DungeonRenewal
    {
        None,
        Layout,
        FixedContents,
        RoomContents,
        SurfaceContents,
    }
}
