// Stand-in for the Unity engine: Animator. No controller assets are read here, so an Animator runs no
// controller (as a Unity Animator whose controller is unset): it holds the parameter values and layer
// weights set on it, it has no states, and Play/PlayInFixedTime warn that the state could not be found.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> mFloats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> mInts = new Dictionary<int, int>();
        private readonly List<AnimatorControllerParameter> mSetParameters = new List<AnimatorControllerParameter>();
        private readonly Dictionary<int, float> mLayerWeights = new Dictionary<int, float>();

        /// <summary>Bound to a controller: never here, as no controller is set.</summary>
        public bool isInitialized => false;

        public int layerCount => 0;

        /// <summary>The parameters a value was set for.</summary>
        public AnimatorControllerParameter[] parameters => mSetParameters.ToArray();

        public int parameterCount => mSetParameters.Count;

        public AnimatorControllerParameter GetParameter(int index)
        {
            if (index < 0 || index >= mSetParameters.Count)
                throw new IndexOutOfRangeException("Index must be between 0 and " + mSetParameters.Count);
            return mSetParameters[index];
        }

        /// <summary>The CRC-32 of the name, as Unity hashes names.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        private void Remember(int id, AnimatorControllerParameterType type)
        {
            if (mSetParameters.Exists(p => p.nameHash == id))
                return;
            // A parameter is listed under the hash its value was set with.
            mSetParameters.Add(new AnimatorControllerParameter { type = type, nameHash = id });
        }

        public void SetFloat(int id, float value) { mFloats[id] = value; Remember(id, AnimatorControllerParameterType.Float); }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        public float GetFloat(int id)
        {
            float f;
            return mFloats.TryGetValue(id, out f) ? f : 0f;
        }

        public void SetInteger(string name, int value) { SetInteger(StringToHash(name), value); }
        public void SetInteger(int id, int value) { mInts[id] = value; Remember(id, AnimatorControllerParameterType.Int); }
        public int GetInteger(int id)
        {
            int i;
            return mInts.TryGetValue(id, out i) ? i : 0;
        }

        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public void SetBool(int id, bool value) { Remember(id, AnimatorControllerParameterType.Bool); }

        /// <summary>A trigger is only listed as a parameter: nothing reads bools or triggers back.</summary>
        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        public void SetTrigger(int id) { Remember(id, AnimatorControllerParameterType.Trigger); }

        public float GetLayerWeight(int layerIndex)
        {
            float w;
            return mLayerWeights.TryGetValue(layerIndex, out w) ? w : (layerIndex == 0 ? 1f : 0f);
        }

        public void SetLayerWeight(int layerIndex, float weight)
        {
            mLayerWeights[layerIndex] = weight;
        }

        /// <summary>No controller, so no state.</summary>
        public bool HasState(int layerIndex, int stateID)
        {
            return false;
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            return new AnimatorClipInfo[0];
        }

        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex)
        {
            return new AnimatorClipInfo[0];
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Play(StringToHash(stateName), layer, normalizedTime);
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Debug.LogWarning("Animator.Play: state " + stateNameHash + " could not be found");
        }

        public void PlayInFixedTime(int stateNameHash, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            Debug.LogWarning("Animator.PlayInFixedTime: state " + stateNameHash + " could not be found");
        }
    }
}
