// Stand-in for the Unity engine: UnityEngine.Rendering.SphericalHarmonicsL2 (3 colour channels x 9
// coefficients), held as values.
namespace UnityEngine.Rendering
{
    public struct SphericalHarmonicsL2
    {
        private float[] mCoefficients;

        public float this[int rgb, int coefficient]
        {
            get
            {
                return mCoefficients == null ? 0f : mCoefficients[rgb * 9 + coefficient];
            }
            set
            {
                // Copy on write, so copies of the struct stay independent values.
                var c = mCoefficients == null ? new float[27] : (float[])mCoefficients.Clone();
                c[rgb * 9 + coefficient] = value;
                mCoefficients = c;
            }
        }

        public void Clear()
        {
            mCoefficients = null;
        }
    }
}
