/*
 * A 2x2 matrix of FixedPointNumber values with identity, zero and all-ones constants and a
 * rotation builder. Multiply treats v as a row vector, so x pairs with the first row (m11, m12)
 * and y with the second row.
 */
namespace EVVONEX.Core.Math
{
  public struct FMatrix2x2
  {
    public static readonly FMatrix2x2 Identity = new FMatrix2x2(
      FixedPointNumber.One,
      FixedPointNumber.Zero,
      FixedPointNumber.Zero,
      FixedPointNumber.One
      );

    public static readonly FMatrix2x2 Zero = new FMatrix2x2(
      FixedPointNumber.Zero,
      FixedPointNumber.Zero,
      FixedPointNumber.Zero,
      FixedPointNumber.Zero
      );

    public static readonly FMatrix2x2 One = new FMatrix2x2(
      FixedPointNumber.One,
      FixedPointNumber.One,
      FixedPointNumber.One,
      FixedPointNumber.One
      );

    public FixedPointNumber m11, m12;
    public FixedPointNumber m21, m22;

    public FMatrix2x2( FixedPointNumber _m11, FixedPointNumber _m12, FixedPointNumber _m21, FixedPointNumber _m22 ) {
      m11 = _m11; m12 = _m12;
      m21 = _m21; m22 = _m22;
    }

    public FVector2 Multiply( FVector2 v ) {
      return new FVector2( ( v.x * m11 ) + ( v.y * m21 ), ( v.x * m12 ) + ( v.y * m22 ) );
    }

    public static FMatrix2x2 BuildRotationMatrix( FixedPointNumber radians )
    {
      var s = FixedPointNumber.Sin( radians );
      var c = FixedPointNumber.Cos( radians );
      // Combined with Multiply's row-vector rule, this layout turns (1, 0) into (c, -s) and (0, 1)
      // into (s, c).
      FMatrix2x2 mtx = new FMatrix2x2(
        c, -s,
        s,  c
        );
      return mtx;
    }

    public override string ToString()
    {
      return string.Format("[ [{0}, {1}], [{2}, {3}] ]", m11, m12, m21, m22);
    }
  }
}
