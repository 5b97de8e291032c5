/*
 * Exercises two plugins through the game's own classes: BFSlider moves a RectTransform with
 * LeanTween tweens that the test engine's frame loop advances, and RequestManager keeps its saved
 * response errors in PlayerPrefs as JSON and reads them back. The slider test resets the engine
 * and cancels every tween first, so nothing left from another test moves the slider or fires a
 * callback. The error test swaps a private static cache through reflection and puts the old value
 * back in finally, since that cache outlives the test.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EVVONEX.Server;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The plugins as the game's own classes use them: LeanTween on the engine's frames, MiniJSON in saved errors.</summary>
    public class PluginTests
    {
        [Fact]
        public void SliderTweensOnTheFramesAndOnlyTheLastSlideCallsBack()
        {
            // The engine reset and cancelAll together start the frame clock and the tween list
            // from empty.
            Engine.Reset();
            LeanTween.cancelAll();
            var go = new GameObject("Slider", typeof(RectTransform));
            go.SetActive(false);                                     // fields set before Awake, as a prefab's are
            var slider = go.AddComponent<BFSlider>();
            slider.HidePos = new Vector3(0f, -300f, 0f);
            slider.ShowPos = Vector3.zero;
            // Show and Hide tween between HidePos and ShowPos over this Length.
            slider.Length = 0.5f;
            go.SetActive(true);
            var rect = go.GetComponent<RectTransform>();
            Assert.Equal(new Vector2(0f, -300f), rect.anchoredPosition);   // Awake placed it

            bool shownCalled = false;
            bool hiddenCalled = false;
            slider.Show(() => shownCalled = true);
            // 15 frames of 1/60 s advance 0.25 s against a Length of 0.5, about half the slide
            // from y -300 to y 0; the wide range leaves room for the tween's easing.
            Engine.Run(15, 1f / 60f);
            Assert.InRange(rect.anchoredPosition.y, -250f, -50f);   // part way
            Assert.False(shownCalled);

            slider.Hide(() => hiddenCalled = true);                  // reversal cancels the show tween
            // Frames are bounded at 60 so a hide that never ends fails here instead of hanging.
            Assert.True(Engine.RunUntil(() => hiddenCalled, 60));
            Assert.Equal(new Vector2(0f, -300f), rect.anchoredPosition);
            // The 40 extra frames give a canceled show callback time to fire late, which the next
            // assert would catch.
            Engine.Run(40);
            Assert.False(shownCalled);
        }

        [Fact]
        public void SavedResponseErrorsComeBackFromThePrefsAsTheyWereSaved()
        {
            GameHost.ResetEngine();                                  // fresh PlayerPrefs
            // GetField returns null if this private name no longer matches, and the next line then
            // throws.
            FieldInfo cache = typeof(RequestManager).GetField("sSavedResponseErrors", BindingFlags.NonPublic | BindingFlags.Static);
            object previousCache = cache.GetValue(null);
            try
            {
                var saved = new List<RequestManager.SavedResponseError>
                {
                    new RequestManager.SavedResponseError("http://h/game/simulate", Response.ErrorType.TimedOut, "timed out \"twice\""),
                    new RequestManager.SavedResponseError("http://h/account/login", Response.ErrorType.Server, "500\nInternal"),
                };
                saved[0].TimeStamp = new DateTime(2021, 3, 4, 5, 6, 7, 890, DateTimeKind.Utc);
                saved[1].TimeStamp = new DateTime(2021, 3, 4, 5, 6, 8, 1, DateTimeKind.Utc);
                // What SaveResponseErrorsToUnityPrefs stores, plus an element that is not an error object.
                string json = RequestManager.ToJsonData(saved);
                // The serialized array's leading '[' is replaced by "[42,", so the stored array
                // now starts with a bare number.
                PlayerPrefs.SetString("SavedResponseErrors", "[42," + json.Substring(1));
                cache.SetValue(null, null);                          // a new run: nothing loaded yet

                List<RequestManager.SavedResponseError> loaded = RequestManager.GetSavedResponseErrors();

                Assert.Equal(2, loaded.Count);                       // the bad element is skipped
                for (int i = 0; i < saved.Count; i++)
                {
                    Assert.Equal(saved[i].TimeStamp, loaded[i].TimeStamp);
                    Assert.Equal(saved[i].Url, loaded[i].Url);
                    Assert.Equal(saved[i].Error, loaded[i].Error);
                    Assert.Equal(saved[i].ErrorMessage, loaded[i].ErrorMessage);
                }
                Assert.False(PlayerPrefs.HasKey("SavedResponseErrors")); // read once, then cleared
                // An empty list serializes to null rather than to an empty JSON array.
                Assert.Null(RequestManager.ToJsonData(new List<RequestManager.SavedResponseError>()));

                // Unreadable prefs give no errors rather than an exception.
                PlayerPrefs.SetString("SavedResponseErrors", "{not json");
                // Clearing the cache again makes the next call read the unreadable string from the
                // prefs.
                cache.SetValue(null, null);
                Assert.Null(RequestManager.GetSavedResponseErrors());
            }
            finally
            {
                cache.SetValue(null, previousCache);
            }
        }
    }
}
