// Stand-in for the Unity engine: Animator. Holds its parameter values, layer weights and the current
// state of each layer of its controller. Play/PlayInFixedTime switch states and call the states'
// StateMachineBehaviours (exit, then enter); Update(deltaTime) advances the states and calls
// OnStateUpdate. State time also follows the engine clock (Time.time) between updates. No poses.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private sealed class LayerState
        {
            public AnimatorState State;
            public float StartTime;   // Time.time when the state began (at play time 0)
            public float Weight;
        }

        private readonly Dictionary<int, float> mFloats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> mInts = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> mBools = new Dictionary<int, bool>();
        private readonly List<AnimatorControllerParameter> mSetParameters = new List<AnimatorControllerParameter>();
        private readonly Dictionary<int, LayerState> mLayers = new Dictionary<int, LayerState>();
        private RuntimeAnimatorController mController;

        public float speed { get; set; } = 1f;

        /// <summary>Bound to a controller on an active, enabled object.</summary>
        public bool isInitialized => mController != null && isActiveAndEnabled;

        public int layerCount => mController != null ? mController.layerCount : 0;

        /// <summary>The controller's parameters, then any other parameter a value was set for.</summary>
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new List<AnimatorControllerParameter>();
                if (mController != null)
                    list.AddRange(mController.parameters);
                foreach (var p in mSetParameters)
                {
                    if (list.TrueForAll(x => x.nameHash != p.nameHash))
                        list.Add(p);
                }
                return list.ToArray();
            }
        }

        public int parameterCount => parameters.Length;

        public AnimatorControllerParameter GetParameter(int index)
        {
            var all = parameters;
            if (index < 0 || index >= all.Length)
                throw new IndexOutOfRangeException("Index must be between 0 and " + all.Length);
            return all[index];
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
            if (mController != null && mController.parameters.Exists(p => p.nameHash == id))
                return;
            if (mSetParameters.Exists(p => p.nameHash == id))
                return;
            // Only the hash is known when set by id: the parameter is listed under its hash.
            mSetParameters.Add(new AnimatorControllerParameter { type = type, mHash = id });
        }

        private AnimatorControllerParameter Find(int id)
        {
            foreach (var p in parameters)
            {
                if (p.nameHash == id)
                    return p;
            }
            return null;
        }

        public void SetFloat(string name, float value) { SetFloat(StringToHash(name), value); }
        public void SetFloat(int id, float value) { mFloats[id] = value; Remember(id, AnimatorControllerParameterType.Float); }
        public void SetFloat(string name, float value, float dampTime, float deltaTime) { SetFloat(name, value); }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        public float GetFloat(int id)
        {
            float f;
            if (mFloats.TryGetValue(id, out f))
                return f;
            var p = Find(id);
            return p != null ? p.defaultFloat : 0f;
        }

        public void SetInteger(string name, int value) { SetInteger(StringToHash(name), value); }
        public void SetInteger(int id, int value) { mInts[id] = value; Remember(id, AnimatorControllerParameterType.Int); }
        public int GetInteger(string name) { return GetInteger(StringToHash(name)); }
        public int GetInteger(int id)
        {
            int i;
            if (mInts.TryGetValue(id, out i))
                return i;
            var p = Find(id);
            return p != null ? p.defaultInt : 0;
        }

        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public void SetBool(int id, bool value) { mBools[id] = value; Remember(id, AnimatorControllerParameterType.Bool); }
        public bool GetBool(string name) { return GetBool(StringToHash(name)); }
        public bool GetBool(int id)
        {
            bool b;
            if (mBools.TryGetValue(id, out b))
                return b;
            var p = Find(id);
            return p != null && p.defaultBool;
        }

        /// <summary>A trigger is a bool that stays set until reset (no transitions consume it here).</summary>
        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        public void SetTrigger(int id) { mBools[id] = true; Remember(id, AnimatorControllerParameterType.Trigger); }
        private LayerState Layer(int layerIndex)
        {
            LayerState l;
            if (!mLayers.TryGetValue(layerIndex, out l))
            {
                l = new LayerState { Weight = layerIndex == 0 ? 1f : 0f, StartTime = Time.time };
                if (mController != null)
                    l.State = mController.states.Find(s => s.layer == layerIndex);
                mLayers[layerIndex] = l;
            }
            return l;
        }

        public float GetLayerWeight(int layerIndex)
        {
            return Layer(layerIndex).Weight;
        }

        public void SetLayerWeight(int layerIndex, float weight)
        {
            Layer(layerIndex).Weight = weight;
        }

        private AnimatorState FindState(int stateNameHash, int layer)
        {
            if (mController == null)
                return null;
            foreach (var s in mController.states)
            {
                if ((layer < 0 || s.layer == layer) && s.nameHash == stateNameHash)
                    return s;
            }
            return null;
        }

        public bool HasState(int layerIndex, int stateID)
        {
            return FindState(stateID, layerIndex) != null;
        }

        private AnimatorStateInfo Info(LayerState l)
        {
            var info = new AnimatorStateInfo();
            if (l.State == null)
                return info;
            float elapsed = (Time.time - l.StartTime) * speed * l.State.speed;
            info.mFullPathHash = l.State.nameHash;
            info.mShortNameHash = l.State.nameHash;
            info.mTagHash = StringToHash(l.State.tag);
            info.mLength = l.State.length;
            info.mNormalizedTime = l.State.length > 0f ? elapsed / l.State.length : 0f;
            info.mSpeed = l.State.speed;
            info.mLoop = l.State.loop;
            return info;
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            var l = Layer(layerIndex);
            if (l.State == null || l.State.motion == null)
                return new AnimatorClipInfo[0];
            return new[] { new AnimatorClipInfo { mClip = l.State.motion, mWeight = 1f } };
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
            var state = FindState(stateNameHash, layer);
            if (state == null)
            {
                Debug.LogWarning("Animator.Play: state " + stateNameHash + " could not be found");
                return;
            }
            float startTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * state.length;
            EnterState(state, startTime);
        }

        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            PlayInFixedTime(StringToHash(stateName), layer, fixedTime);
        }

        public void PlayInFixedTime(int stateNameHash, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            var state = FindState(stateNameHash, layer);
            if (state == null)
            {
                Debug.LogWarning("Animator.PlayInFixedTime: state " + stateNameHash + " could not be found");
                return;
            }
            EnterState(state, float.IsNegativeInfinity(fixedTime) ? 0f : fixedTime);
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1)
        {
            Play(stateName, layer, 0f);
        }

        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1)
        {
            Play(stateHashName, layer, 0f);
        }

        private void EnterState(AnimatorState state, float playTime)
        {
            var l = Layer(state.layer);
            var old = l.State;
            if (old != null)
            {
                var oldInfo = Info(l);
                foreach (var b in old.behaviours.ToArray())
                    Call(() => b.OnStateExit(this, oldInfo, state.layer));
            }
            l.State = state;
            l.StartTime = Time.time - playTime / Math.Max(1e-6f, speed * state.speed);
            var info = Info(l);
            foreach (var b in state.behaviours.ToArray())
                Call(() => b.OnStateEnter(this, info, state.layer));
        }

        /// <summary>Advances every layer's state by deltaTime and calls OnStateUpdate on its behaviours.</summary>
        public void Update(float deltaTime)
        {
            foreach (var kv in new List<KeyValuePair<int, LayerState>>(mLayers))
            {
                var l = kv.Value;
                if (l.State == null)
                    continue;
                l.StartTime -= deltaTime;
                var info = Info(l);
                foreach (var b in l.State.behaviours.ToArray())
                    Call(() => b.OnStateUpdate(this, info, kv.Key));
            }
        }

        private static void Call(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
