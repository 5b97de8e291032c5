/*
 * Holds a position, rotation and scale as three FVector3 values, with component-wise equality and
 * hashing, binary serialization, and + and - operators that combine transforms component by
 * component. The shorter constructors default the rotation to zero and the scale to one, matching
 * Identity.
 */
using System;
using System.IO;

namespace EVVONEX.Core.Math
{
  public struct FTransform : IStreamSerializable, System.IEquatable<FTransform>
  {
    public FVector3 Position;
    public FVector3 Rotation;
    public FVector3 Scale;

    public static readonly FTransform  Identity = new FTransform(FVector3.Zero, FVector3.Zero, FVector3.One);

    public FTransform(FVector3 initPosition) : this(initPosition, FVector3.Zero, FVector3.One) {
    }

    public FTransform(FVector3 initPosition, FVector3 initRotation) : this(initPosition, initRotation, FVector3.One) {
    }

    public FTransform(FVector3 initPosition, FVector3 initRotation, FVector3 initScale)
    {
      Position = initPosition;
      Rotation = initRotation;
      Scale = initScale;
    }

    /// <summary>
    /// Both operators go through Equals(FTransform), so equality is defined in one place: all three
    /// vectors equal under FVector3's ==.
    /// </summary>
    public static bool operator ==( FTransform t1, FTransform t2 )
    {
      return ( t1.Equals( t2 ) );
    }

    public static bool operator !=( FTransform t1, FTransform t2 )
    {
      return ( !t1.Equals( t2 ) );
    }

    /// <summary>
    /// Returns false for null or any non-FTransform object before unboxing.
    /// </summary>
    public override bool Equals( Object obj )
    {
      return ( obj is FTransform ) ? Equals( (FTransform)obj ) : false;
    }

    public bool Equals( FTransform other )
    {
      return ( Position == other.Position &&
              Rotation == other.Rotation &&
              Scale == other.Scale );
    }

    /// <summary>
    /// Folds in Position, Rotation and Scale in order, starting at 17 with multiplier 29, so
    /// transforms equal under Equals hash alike.
    /// </summary>
    public override int GetHashCode() {
      int hash = 17;
      hash = hash * 29 + Position.GetHashCode();
      hash = hash * 29 + Rotation.GetHashCode();
      hash = hash * 29 + Scale.GetHashCode();
      return hash;
    }

    /// <summary>
    /// Position and rotation are summed and scale is multiplied per axis, with no rotation applied
    /// to t2's position. For example, scales (2,1,1) and (3,1,1) give (6,1,1).
    /// </summary>
    public static FTransform operator +( FTransform t1, FTransform t2 )
    {
      return new FTransform
      {
        Position = t1.Position + t2.Position,
        Rotation = t1.Rotation + t2.Rotation,
        Scale = new FVector3( t1.Scale.x * t2.Scale.x, t1.Scale.y * t2.Scale.y, t1.Scale.z * t2.Scale.z )
      };
    }

    /// <summary>
    /// Undoes + component by component: (6,1,1) minus scale (3,1,1) returns (2,1,1). Every scale
    /// axis of t2 is a divisor here.
    /// </summary>
    public static FTransform operator -( FTransform t1, FTransform t2 )
    {
      return new FTransform
      {
        Position = t1.Position - t2.Position,
        Rotation = t1.Rotation - t2.Rotation,
        Scale = new FVector3( t1.Scale.x / t2.Scale.x, t1.Scale.y / t2.Scale.y, t1.Scale.z / t2.Scale.z )
      };
    }

    #region Serialization

    /// <summary>
    /// Writes Position, Rotation, Scale in this order; Load must read them in the same order.
    /// </summary>
    public void Save( BinaryWriter writer )
    {
      Position.Save( writer );
      Rotation.Save( writer );
      Scale.Save( writer );
    }

    public void Load( BinaryReader reader )
    {
      Position.Load( reader );
      Rotation.Load( reader );
      Scale.Load( reader );
    }
    #endregion

    public override string ToString()
    {
      return string.Format( "P: {0} R: {1} S: {2}", Position, Rotation, Scale );
    }
  }
}
