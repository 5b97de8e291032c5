/*
 * Turns battle touches into object, ground or summon-card clicks on the battle UX. OnTouchDown
 * resets the per-touch state and raycasts from the active camera to record the touched battle
 * object and the ground-plane hit. OnTouchMove clears CanClick once the finger moves past a
 * DPI-scaled distance from the start point. OnTouchUp or OnHoldDown then reads that stored state
 * and calls GroundClicked or ObjectClicked, and mHoldingClicking makes sure only one of the two
 * acts per touch.
 */
using System;
using EVVONEX;
using EVVONEX.PELMEVEL.RTS;
using UnityEngine;

namespace EVVONEX.UX.RTS
{
    /// <summary>
    /// RTSBattleInput
    /// --Processes touch and keyboard input while in battle mode
    /// </summary>
    public sealed class RTSBattleInput : RTSBaseInput
    {
        public RTSBattleModeUX BattleModeUX;
        /// <summary>
        /// Starts at the simulation's invalid time until the first touch down stamps it with the
        /// current game time.
        /// </summary>
        public TimeSpan LastTouchDownTime = RTSSimulation.cInvalidGameTime;
        public RTSBattleObjectUX mCurrentTouchObject;
        private Vector3 mCurrentTouchStartPos;
        /// <summary>
        /// A default RaycastHit has a null collider, and the click handlers treat that as no ground
        /// hit.
        /// </summary>
        private RaycastHit mCurrentGroundHit;
        private bool mDragging;
        /// <summary>
        /// CanClick turns false once a touch moves too far, and mHoldingClicking marks that a click
        /// for this touch has already fired.
        /// </summary>
        public bool IsTouching, mHoldingClicking, CanClick;

        private const float cTouchDragDistanceInches = 0.2f;
        /// <summary>
        /// Drag threshold in pixels, recomputed on every move from the screen DPI.
        /// </summary>
        private float mTouchDragDistance;

        /// <summary>
        /// Handles battle mode touch down
        /// </summary>
        /// <param name="position">Position for touch, in screen coordinates</param>
        public override void OnTouchDown(Vector3 position)
        {
            base.OnTouchDown(position);

            IsTouching = true;
            LastTouchDownTime = BattleModeUX.mSimulation.CurrentGameTime;
            mCurrentTouchObject = null;
            mDragging = false;
            CanClick = true;
            mHoldingClicking = false;
            mCurrentTouchStartPos = position;

            var rays = Physics.RaycastAll(BattleModeUX.TerrainVisual.ActiveCamera.ViewportPointToRay(UIHelpers.InputPositionToViewportPoint(position)));
            if (rays == null)
                return;

            // Hits are walked nearest first, so the Myth check below sees nearer objects before
            // farther ones.
            Array.Sort(rays, (RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance));

            bool hitMyth = false;
            var groundPlane = BattleModeUX.TerrainVisual.GroundPlane;
            mCurrentGroundHit = new RaycastHit();
            foreach (var ray in rays)
            {
                if (ray.collider == null)
                    continue;

                var visual = ray.collider.gameObject.GetComponent<RTSBaseObjectVisual>();
                // Farther battle objects replace nearer ones until a Myth-tagged object is hit, so
                // the touch ends on the first Myth object or else on the farthest battle object.
                if (hitMyth == false && visual != null && visual.UXObject is RTSBattleObjectUX)
                {
                    mCurrentTouchObject = visual.UXObject as RTSBattleObjectUX;
                    mCurrentTouchStartPos = position;
                    if (visual.UXObject.ProtoUnit.Tags[EVVONEX.PELMEVEL.RTS.ProtoData.ProtoUnitTag.Myth])
                        hitMyth = true;
                }
                else if (ray.collider.gameObject == groundPlane)
                {
                    mCurrentGroundHit = ray;
                }
            }
        }

        /// <summary>
        /// Handles battle mode touch up
        /// </summary>
        /// <param name="position">Position for touch, in screen coordinates</param>
        public override void OnTouchUp(Vector3 position)
        {
            // Tooltips are hidden on every touch up, even when no touch down was tracked.
            UIManager.Instance.HideTooltips();

            if (IsTouching)
            {
                base.OnTouchUp(position);

                IsTouching = false;

                // No click when the camera control blocks it, the finger moved past the threshold,
                // or OnHoldDown already fired for this touch.
                if (BattleModeUX.TerrainVisual.ActiveCameraControl.CanClick == false || CanClick == false || 
                    mHoldingClicking)
                    return;

                mHoldingClicking = true;

                // With no ground hit, (-1, -1, -1) is passed as the point instead.
                Vector3 point = mCurrentGroundHit.collider != null ? mCurrentGroundHit.point : new Vector3(-1, -1, -1);
                var sim = BattleModeUX.mBattleSim;
                // With a summon card selected, any release goes to GroundClicked, and the touched
                // object is ignored.
                if (BattleModeUX.SelectedCardIndex != -1)
                {
                    var card = sim.mAttackingArmy.BattleAbilities[BattleModeUX.SelectedCardIndex];
                    if (card != null && card.Ability.RootEffect != null &&
                        card.Ability.RootEffect.Proto.Type == EVVONEX.PELMEVEL.RTS.ProtoData.ProtoAbilityEffect.EffectType.Summon)
                    {
                        BattleModeUX.GroundClicked(point);
                        return;
                    }
                }

                if (!mDragging || mCurrentTouchObject == null)
                {
                    // Detect that user clicked on an object
                    if (mCurrentTouchObject != null && sim.GeneratedBattle.IsAIAutoBattle == false)
                        BattleModeUX.ObjectClicked(mCurrentTouchObject, point, false);
                    else if (mCurrentGroundHit.collider != null)
                    {
                        BattleModeUX.GroundClicked(point);
                    }
                }
            }
        }

        /// <summary>
        /// Handles battle mode touch move
        /// </summary>
        /// <param name="position">Position for touch, in screen coordinates</param>
        public override void OnTouchMove(Vector3 position)
        {
            // For example, 326 dpi gives 65.2, truncated to 65 pixels. A reported DPI of 0 gives a
            // threshold of 0, so any movement cancels the click.
            mTouchDragDistance = (int)(Screen.dpi * cTouchDragDistanceInches);

            base.OnTouchMove(position);

            // Distance is measured from the start position stored at touch down.
            if (Vector3.Distance(position, mCurrentTouchStartPos) > mTouchDragDistance)
            {
                CanClick = false;
            }
        }

        public void OnHoldDown()
        {
            // Set before the early return, so the touch up that follows never fires a second
            // click, even when this hold did nothing.
            mHoldingClicking = true;

            if (BattleModeUX.TerrainVisual.ActiveCameraControl.CanClick == false || CanClick == false)
                return;

            Vector3 point = mCurrentGroundHit.collider != null ? mCurrentGroundHit.point : new Vector3(-1, -1, -1);

            if (!mDragging || mCurrentTouchObject == null)
            {
                if (mCurrentTouchObject != null)
                    BattleModeUX.ObjectClicked(mCurrentTouchObject, point, true);
                else if (mCurrentGroundHit.collider != null)
                {
                    BattleModeUX.GroundClicked(point);
                }
            }
        }
    }
}
