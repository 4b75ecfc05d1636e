/*
 * Declares two enums, each with None as its zero default value.
 */
namespace CyriBex.Dungeons;

public enum ReleaseEnd
{
    None,

    Restore,

    ClearStamp
}

public enum RespawnAct
{
    None,

    Stamp,

    ClearStamp,

    Arm,

    Release
}
