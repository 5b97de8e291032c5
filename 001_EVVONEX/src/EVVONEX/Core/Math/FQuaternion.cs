/*
 * A fixed-point quaternion holding x, y, z and w, with exact component-wise equality, a combined
 * hash, and binary serialization through IStreamSerializable. It has no arithmetic of its own.
 */
using System;
using System.IO;

namespace EVVONEX.Core.Math
{
  /// <summary>
  /// A fixed point Quaternion. Actual representation depends on the value of x, y, z, w.
  /// </summary>
  public struct FQuaternion : IStreamSerializable
  {
    /// <summary>
    /// These constants are FVector3 values, not quaternions, so FQuaternion.UnitX is a
    /// three-component vector.
    /// </summary>
    public static readonly FVector3 Zero    = new FVector3(FixedPointNumber.Zero, FixedPointNumber.Zero, FixedPointNumber.Zero);
    public static readonly FVector3 One     = new FVector3(FixedPointNumber.One, FixedPointNumber.One, FixedPointNumber.One);
    public static readonly FVector3 UnitX   = new FVector3(FixedPointNumber.One, FixedPointNumber.Zero, FixedPointNumber.Zero);
    public static readonly FVector3 UnitY   = new FVector3(FixedPointNumber.Zero, FixedPointNumber.One, FixedPointNumber.Zero);
    public static readonly FVector3 UnitZ   = new FVector3(FixedPointNumber.Zero, FixedPointNumber.Zero, FixedPointNumber.One);

    public FixedPointNumber x;
    public FixedPointNumber y;
    public FixedPointNumber z;
    public FixedPointNumber w;

    public FQuaternion(FixedPointNumber initX, FixedPointNumber initY, FixedPointNumber initZ, FixedPointNumber initW)
    {
      x = initX;
      y = initY;
      z = initZ;
      w = initW;
    }

    /// <summary>
    /// Each long goes through FixedPointNumber's explicit conversion, so the meaning of the integer
    /// is set by that cast.
    /// </summary>
    public FQuaternion(long initX, long initY, long initZ, long initW) {
      x = (FixedPointNumber)initX;
      y = (FixedPointNumber)initY;
      z = (FixedPointNumber)initZ;
      w = (FixedPointNumber)initW;
    }

    public override string ToString() {
      return String.Format("({0}, {1}, {2}, {3})", x, y, z, w);
    }

    /// <summary>
    /// Components are compared exactly with no tolerance, so q and -q are unequal even though they
    /// describe the same rotation.
    /// </summary>
    public static bool operator ==(FQuaternion q1, FQuaternion q2) {
      return ((q1.x == q2.x) && (q1.y == q2.y) && (q1.z == q2.z) && (q1.w == q2.w));
    }

    public static bool operator !=(FQuaternion q1, FQuaternion q2) {
      return ((q1.x != q2.x) || (q1.y != q2.y) || (q1.z != q2.z) || (q1.w != q2.w));
    }

    /// <summary>
    /// Any non-FQuaternion argument, including null, returns false.
    /// </summary>
    public override Boolean Equals(Object obj)
    {
        if (obj is FQuaternion)
        {
            var q = (FQuaternion)obj;
		    return ((this.x == q.x) && (this.y == q.y) && (this.z == q.z) && (this.w == q.w));
	    }
	    else return false;
    }
    public override int GetHashCode()
    {
      // Starts at 17 and folds in x, y, z and w in that order with multiplier 29. Equal
      // quaternions feed the same values in the same order and so hash alike.
      int hash = 17;
      hash = hash * 29 + x.GetHashCode();
      hash = hash * 29 + y.GetHashCode();
      hash = hash * 29 + z.GetHashCode();
      hash = hash * 29 + w.GetHashCode();
      return hash;
    }

    #region Serialization
    /// <summary>
    /// Writes x, y, z, w in this order; Load reads them back in the same order, and the two must
    /// stay in step or loaded values shift between components.
    /// </summary>
    public void Save(BinaryWriter writer)
    {
      x.Save(writer);
      y.Save(writer);
      z.Save(writer);
      w.Save(writer);
    }

    public void Load(BinaryReader reader)
    {
      x.Load(reader);
      y.Load(reader);
      z.Load(reader);
      w.Load(reader);
    }

    #endregion

  }
}
