/*
 * Lets native code call back into managed code and lets other threads hand work to the Unity main
 * thread, through one singleton MonoBehaviour. A caller registers an Action<string>, gets a string
 * id and passes it to native code along with ListenerName and ListenerCallbackMethod. Replies
 * arrive in HandleUnityMessage as "id:data", are queued, and are run by Update on the main thread.
 * CallOnUnityThread either runs an action at once or queues it for the next Update; Start must
 * have run first to record which thread is the main one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class BFPluginListener : MonoBehaviour {
  /// <summary>
  /// The counter behind RegisterCallback starts at 1, so it does not hand out this id for a real
  /// callback.
  /// </summary>
  public const string NullCallbackId = "0";
  public const string ListenerName = "BFPluginListener";
  public const string ListenerCallbackMethod = "HandleUnityMessage";

  public static BFPluginListener _instance;
  private static Thread _unityThread;
  private static readonly Queue<Action> _pendingUnityThreadCalls = new Queue<Action>();

  public static BFPluginListener Instance {
    get {
      // Unity's overloaded == also treats a destroyed component as null, so a fresh GameObject is
      // built in that case too.
      if (_instance == null) {
        GameObject go = new GameObject(ListenerName);
        _instance = go.AddComponent<BFPluginListener>();
      }
      return _instance;
    }
  }

  private long _nextCallbackId = 1;
  private Queue<CallbackInvocation> _callbackInvocations = new Queue<CallbackInvocation>();
  private Dictionary<string, Callback> _callbacks = new Dictionary<string, Callback>();

  void Start() {
    _unityThread = Thread.CurrentThread;
  }

  public string RegisterCallback(Action<string> callback, bool isOneShot = true) {
    if (callback == null) {
      return NullCallbackId;
    }
    // Ids are decimal strings of a per-instance counter: the first registration gets "1", the next
    // "2".
    string callbackId = (_nextCallbackId++).ToString();
    _callbacks[callbackId] = new Callback { isOneShot = isOneShot, callback = callback };
    return callbackId;
  }

  public void UnregisterCallback(string callbackId) {
    _callbacks.Remove(callbackId);
  }

  void HandleUnityMessage(string data) {
    // With a count of 2, later colons stay in the data: "5:a:b" gives id "5" and data "a:b", while
    // "5" alone gives empty data.
    string[] split = data.Split(new char[] { ':' }, 2);
    _callbackInvocations.Enqueue(new CallbackInvocation
    {
      callbackId = split[0],
      data = split.Length > 1 ? split[1] : string.Empty
    });
  }

  void Update() {
    while (_callbackInvocations.Count > 0) {
      CallbackInvocation invocation = _callbackInvocations.Dequeue();
      Callback callback;

      // Unknown ids, NullCallbackId among them, are dropped; a one-shot entry is removed before it
      // runs, so a second reply with the same id finds nothing.
      if (_callbacks.TryGetValue(invocation.callbackId, out callback)) {
        if (callback.isOneShot) {
          _callbacks.Remove(invocation.callbackId);
        }
        callback.callback(invocation.data);
      }
    }

    Action[] pending = RetrievePendingUnityThreadCalls();
    if (pending != null) {
        foreach (Action action in pending) {
            action();
        }
    }
  }

  public static void CallOnUnityThread(Action act) {
    // Until Start has run, _unityThread is null, so every call is queued, even one made from the
    // main thread.
    if (object.ReferenceEquals(Thread.CurrentThread, _unityThread)) {
      act();
    } else {
        lock (_pendingUnityThreadCalls) {
            _pendingUnityThreadCalls.Enqueue(act);
        }
    }
  }

  /// <summary>
  /// The queue is copied and cleared under the lock so the actions run outside it; anything queued
  /// while they run waits for the next Update.
  /// </summary>
  private Action[] RetrievePendingUnityThreadCalls() {
    Action[] pending = null;
    lock (_pendingUnityThreadCalls) {
        if (_pendingUnityThreadCalls.Count > 0) {
            pending = _pendingUnityThreadCalls.ToArray();
            _pendingUnityThreadCalls.Clear();
        }
    }
    return pending;
  }

  private class CallbackInvocation {
    public string callbackId;
    public string data;
  }

  private class Callback {
    public bool isOneShot;
    public Action<string> callback;
  }
}
