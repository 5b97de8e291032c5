using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>The engine's frame loop as the game's own components live in it.</summary>
    public class EngineTests
    {
        [Fact]
        public void DeathEffectRunsStartUpdateAndItsDelayCoroutineThenDiesAfterItsLifespan()
        {
            Engine.Reset();
            // FX_Unit_Death sits three levels below the unit whose renderer it changes.
            var unit = new GameObject("unit");
            var body = new GameObject("body");
            body.transform.SetParent(unit.transform);
            var bodyRenderer = body.AddComponent<MeshRenderer>();
            var skin = new Material((Shader)null);
            bodyRenderer.sharedMaterials = new[] { skin, skin };
            var fx = new GameObject("fx");
            fx.SetActive(false);
            var fxParent = new GameObject("fxParent");
            fxParent.transform.SetParent(unit.transform);
            var fxSlot = new GameObject("fxSlot");
            fxSlot.transform.SetParent(fxParent.transform);
            fx.transform.SetParent(fxSlot.transform);
            var death = fx.AddComponent<FX_Unit_Death>();
            death.delay = 0.5f;
            death.lifespan = 1f;
            death.material = new Material((Shader)null);
            fx.SetActive(true);

            Engine.Run(3, 0.1f);
            Assert.Same(skin, bodyRenderer.sharedMaterials[1]);     // still waiting out the delay

            Assert.True(Engine.RunUntil(() => bodyRenderer.sharedMaterials[0] == death.material, 10, 0.1f));
            Assert.InRange(Time.time, 0.55f, 0.75f);                // Start at 0.1 + 0.5 delay
            Assert.All(bodyRenderer.sharedMaterials, m => Assert.Same(death.material, m));

            // Update asks Destroy(gameObject, lifespan) from its first frame on: gone at about 1.1 s.
            Assert.True(Engine.RunUntil(() => fx == null, 20, 0.1f));
            Assert.InRange(Time.time, 1.05f, 1.25f);
            Assert.True(unit != null && fxSlot != null);
        }

        [Fact]
        public void TrainShakeDuringACutsceneShakesAroundTheCameraAndPutsItBack()
        {
            Engine.Reset();
            // The camera BFRenderMode makes from its prefab (not here), its control in a cutscene; the
            // control is disabled, as its ground transform and the scene's event system are not here.
            BFRenderMode.mCameraPrefabObj = new GameObject("CameraPrefab");
            try
            {
                var camera = new GameObject("Camera");
                camera.transform.SetParent(BFRenderMode.mCameraPrefabObj.transform);
                camera.AddComponent<Camera>();
                var control = camera.AddComponent<CameraControl>();
                control.enabled = false;
                control.CutsceneHappening = true;
                var start = new Vector3(5f, 10f, -20f);
                camera.transform.localPosition = start;

                var shake = new GameObject("fx").AddComponent<FX_Cam_Train_Shake_01>();
                shake.duration = 2f;
                shake.magnitude = 0.5f;
                int shaken = 0;
                for (int i = 0; i < 30; i++)
                {
                    Engine.Step(0.1f);
                    Vector3 offset = camera.transform.localPosition - start;
                    Assert.True(Mathf.Abs(offset.x) <= 0.5f && Mathf.Abs(offset.y) <= 0.5f && offset.z == 0f, "shaken to " + offset);
                    if (offset != Vector3.zero)
                        shaken++;
                }
                Assert.InRange(shaken, 15, 20);                       // about 2 s of the 3 s run
                Assert.Equal(start, camera.transform.localPosition);
            }
            finally
            {
                BFRenderMode.mCameraPrefabObj = null;
            }
        }

        [Fact]
        public void DialogRunsAPreShowCallbackAfterStartAndAThrowingOneOnlyOnce()
        {
            Engine.Reset();
            var logged = new System.Collections.Generic.List<string>();
            Application.LogCallback onLog = (message, stack, type) =>
            {
                if (type == LogType.Exception)
                    logged.Add(message);
            };
            Application.logMessageReceived += onLog;
            try
            {
                var broken = new GameObject("BrokenDialog").AddComponent<DialogBase>();
                var dialog = new GameObject("ShopDialog(Clone)").AddComponent<DialogBase>();
                int throws = 0;
                int shown = 0;
                broken.PreShow(() => { throws++; throw new InvalidOperationException("bad setup"); });
                dialog.PreShow(() => shown++);
                Assert.Equal(0, shown);                              // deferred until the dialog has started
                Assert.Null(dialog.GetComponent<CanvasScaler>());

                Engine.Step();
                // Start ran before Update: the scaler and mask exist, then the callback ran.
                CanvasScaler scaler = dialog.GetComponent<CanvasScaler>();
                Assert.NotNull(scaler);
                Assert.Equal(new Vector2(960f, 640f), scaler.referenceResolution);
                Assert.NotNull(dialog.GetComponent<RectMask2D>());
                Assert.Equal(1, shown);
                // The throwing callback was logged and did not stop the frame.
                Assert.Equal(1, throws);
                Assert.Contains(logged, m => m.Contains("bad setup"));

                Engine.Run(2);
                Assert.Equal(1, throws);
                Assert.Equal(1, shown);
                dialog.PreShow(() => shown++);                       // started: called at once
                Assert.Equal(2, shown);
                Assert.Equal("ShopDialog", dialog.DialogName);

                dialog.Hide();
                Assert.False(dialog.gameObject.activeSelf);
                Assert.False(dialog.IsShowing);
            }
            finally
            {
                Application.logMessageReceived -= onLog;
            }
        }
    }
}
