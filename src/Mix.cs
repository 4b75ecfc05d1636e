/*
 * Plain data holders: a piece carries grid sizes, order, weight and typed doors, a port records a
 * typed pose with order, run and blocked flag.
 */
namespace CyriBex.Dungeons {
  public sealed class MixDoor {
    public string Type; public MixVec Pos; public MixQuat Rot; public object Tag;
  }
  public sealed class MixPiece {
    public string Name; public int X, Y, Z, MinOrder; public float Weight = 1;
    public bool Hall, Stair; public MixDoor[] Doors; public object Tag;
  }
  public sealed class MixPort {
    public string Type; public MixVec Pos; public MixQuat Rot;
    public int Order, Run; public bool Blocked; public object Tag;
  }
}
