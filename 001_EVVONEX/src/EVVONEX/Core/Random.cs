using System;
using UnityEngine;
using System.IO;
using EVVONEX.Core.Math;
using EVVONEX.Core.Collections;

namespace EVVONEX.Core {
  /// <summary>
  /// A repeatable linear congruential generator. For a given seed, scalar and offset the sequence
  /// is always the same, and Save/Load or Clone can reproduce it.
  /// </summary>
  public sealed class Random : IStreamSerializable {
    private const long cDefaultScalar = 1140671485L;
    private const long cDefaultOffset = 12820163L;

    private long mOffset = 0;
    private long mScalar = 0;
    private long mCurrentSeed = 0;

    /// <summary>
    /// This seed depends on the clock, so the sequence differs between runs. Pass a seed explicitly
    /// when the results need to be reproducible.
    /// </summary>
    public Random() : this( System.DateTime.Now.Ticks << 32 ) {
    }

    public Random( long seed ) : this( seed, cDefaultScalar, cDefaultOffset ) {
    }

    public Random( long seed, long scalar, long offset ) {
      mCurrentSeed = seed;
      mScalar = scalar;
      mOffset = offset;
    }

    public long CurrentSeed {
      get { return mCurrentSeed; }
    }

    public Random Clone() {
      return new Random {
        mOffset = this.mOffset,
        mScalar = this.mScalar,
        mCurrentSeed = this.mCurrentSeed
      };
    }

    /// <summary>
    /// The 64-bit state wraps on overflow. The output is bits 32 to 62 of the new state, so it
    /// always falls in [0, int.MaxValue].
    /// </summary>
    private int AdvanceSeed() {
      mCurrentSeed = ( mScalar*mCurrentSeed ) + mOffset;
      return (int)( (mCurrentSeed >> 32) & int.MaxValue );
    }

    public int Int() {
      return NextInt;
    }

    public int NextInt {
      get { return AdvanceSeed(); }
    }

    /// <summary>
    /// Get a random int between [min,max)
    /// </summary>
    public int Range( int min, int max ) {
      int nextInt = AdvanceSeed();
      if ( min < max ) {
        int range = max-min;
        // Taking the modulo of a value in [0, int.MaxValue] gives a slight bias toward low values.
        // If max - min overflows int, the range goes negative.
        int diff = nextInt%range;
        diff += min;
        return diff;
      } else if ( min > max ) {
        int range = min-max;
        int diff = nextInt%range;
        diff = min-diff;
        return diff;
      } else
        return min;
    }

    public float Float() {
      return NextFloat;
    }

    public float NextFloat {
      // Dividing by int.MaxValue gives a value in [0, 1], with 1 included.
      get { return AdvanceSeed() / (float)int.MaxValue; }
    }

    public double NextDouble {
      get { return AdvanceSeed() / (double)int.MaxValue; }
    }

    public FixedPointNumber FixedPointNumber() {
      return NextFPN;
    }

    /// <summary>
    /// Uses the low 13 bits of the new state, masked with 0x1FFF, as a raw value and then takes its
    /// fractional part.
    /// </summary>
    public FixedPointNumber NextFPN {
      get {
        AdvanceSeed();
        FixedPointNumber ret;
        long val;
        val = mCurrentSeed & 0x1FFF;
        ret = Math.FixedPointNumber.CreateRaw( val );
        ret = ret.AsFractionalValue;
        return ret;
      }
    }

    /// <summary>
    /// Get a random value between [min,max)
    /// This is blocked out until tested.
    /// </summary>
    [Obsolete("This function needs to be fixed.  Returns invalid result.", true)]
    public FixedPointNumber Range( FixedPointNumber min, FixedPointNumber max ) {
      BFDebug.Assert("This function needs to be fixed.  Returns invalid result.");
      AdvanceSeed();
      FixedPointNumber ret = min;
      if ( min.Raw != max.Raw ) {
        ret = Math.FixedPointNumber.CreateRaw( mCurrentSeed & 0x7FFFFFFFFFFFF );
        ret = min*ret + ( Math.FixedPointNumber.One-ret )*max;
      }
      if ( ret < min || ret > max ) {
        string.Empty.ToString();
      }
      return ret;
    }

    /// <summary>
    /// Get a random value from [min,max).  Use FixedPointNumber.OneHalf for a value from [0,1).
    /// </summary>
    public float Range( float min, float max ) {
      AdvanceSeed();
      if ( min != max ) {
        float rand = this.Float();
        rand = (min*rand) + ( ( 1.0f-rand )*max );
        return rand;
      }
      return min;
    }

    /// <summary>
    /// Get a weighted random index based on the
    /// input weight array.
    /// </summary>
    /// <param name="weights">An array of positive weights.  A negative weight will result in -1.  At least one value
    /// must be greater than zero.  These weights are used to determine probability based on the weight of that index
    /// divided by the sum of all weights in the list.</param>
    /// <returns>A valid index if any positional weight is greater than 0 AND no weight is negative, otherwise -1.</returns>
    public int WeightedIndex( FixedPointNumber[] weights ) {
      FixedPointNumber sum = Math.FixedPointNumber.Zero;
      for ( int i=0; i<weights.Length; ++i ) {
        FixedPointNumber w = weights[i];
        if ( w.IsNegative )
          return -1;
        sum += w;
      }
      return WeightedIndex( weights, sum );
    }

    /// <summary>
    /// Get a weighted random index based on the input weight array and pool weight sum.  This is
    /// useful if you already know the totalWeight of the collection.
    /// </summary>
    /// <param name="weights">An array of positive weights.  A negative weight will result in -1. At least one value
    /// must be greater than zero.  These weights are used to determine probability based on the weight of that index
    /// divided by the sum of all weights in the list.</param>
    /// <param name="totalWeight">The sum of all values in weights.  Must be positive and greater than zero.</param>
    /// <returns>A valid index if any positional weight is greater than 0 AND no weight is negative, otherwise -1.</returns>
    public int WeightedIndex( FixedPointNumber[] weights, FixedPointNumber totalWeight ) {
      if ( totalWeight.IsZero )
        return -1;
      FixedPointNumber rand = this.FixedPointNumber();
      rand *= totalWeight;
      return WeightedIndex(rand, totalWeight, weights);
    }

    /// <summary>
    /// The code walks the weights and subtracts each one from rand, returning the first index where
    /// rand falls below that weight. If rand is not below the total, the result is -1.
    /// </summary>
    public static int WeightedIndex( FixedPointNumber rand, FixedPointNumber totalWeight, FixedPointNumber[] weights ) {
      if ( totalWeight.IsZero )
        return -1;
      FixedPointNumber rand2 = rand;
      for ( int i=0; i<weights.Length; ++i ) {
        FixedPointNumber w = weights[i];
        if ( rand2 < w ) {
          return i;
        }
        rand2 -= w;
      }
      return -1;
    }

    /// <summary>
    /// Picks uniformly among the set bits. The index is found by stepping through the set bits rand
    /// + 1 times, starting from -1.
    /// </summary>
    public int GetRandomIndex( BitVector64 indices ) {
      int ret = -1;
      if ( indices.IsAllClear )
        return ret;
      int rand = Range( 0, indices.Cardinality );
      for ( int i=0; i<=rand; ++i ) {
        ret = indices.NextSetBitIndex( ret );
      }
      return ret;
    }

    #region IStreamSerializable
    /// <summary>
    /// Each of the three longs is written as a 7-bit variable-length encoding. The order is offset,
    /// scalar, seed, and Load reads them back in that same order.
    /// </summary>
    public void Save( BinaryWriter writer ) {
      SerializationExtensions.Write7BitEncodedInt64( writer, mOffset );
      SerializationExtensions.Write7BitEncodedInt64( writer, mScalar );
      SerializationExtensions.Write7BitEncodedInt64( writer, mCurrentSeed );
    }

    public void Load( BinaryReader reader ) {
      mOffset = SerializationExtensions.Read7BitEncodedInt64( reader );
      mScalar = SerializationExtensions.Read7BitEncodedInt64( reader );
      mCurrentSeed = SerializationExtensions.Read7BitEncodedInt64( reader );
    }
    #endregion
  }
}
