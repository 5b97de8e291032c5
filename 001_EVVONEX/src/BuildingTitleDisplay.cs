/*
 * Shows a building's title above its visual and keeps it positioned every frame. SetBuilding takes
 * the title from the associated proto card's friendly name, or empty without a card. It writes
 * that title to every title text and clears the subtext. The label sits 160 units above the
 * building, or 220 when subtext is present, scaled by the camera. When
 * BuilderOverlay.sAmbientDebug is set, a non-idle building's title also shows its task time.
 */
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.UX.RTS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BuildingTitleDisplay : MonoBehaviour
{
	public TextMeshProUGUI[] TitleTexts;
    public Text Subtext;

	private RTSBuilderObjectUX _building;

	private BuilderTerrain _terrain;

	private string _title;
	
	public RTSBuilderObjectUX Building
	{
		get { return _building; }
	}

	public void UpdatePosition()
	{
		if (_terrain == null || _terrain.ActiveCamera == null || _building == null || _building.Visual == null || _building.Visual.transform == null)
		{
			return;
		}
        
        // The scale comes from the CameraControl on the active camera.
        float scale = _terrain.ActiveCamera.GetComponent<CameraControl>().GetCurrentScale();

        // Non-empty subtext lifts the label higher to leave room for the second line.
        float height = string.IsNullOrEmpty(Subtext.text) ? 160.0f : 220.0f;

		Vector3 pos = UIHelpers.PositionOffsetFromWorldObject(_terrain.ActiveCamera, _building.Visual, this.transform,
			new Vector3(0, height));

		var rect = transform.GetComponent<RectTransform>();
		rect.position = pos;

		this.gameObject.transform.localScale = new Vector3(scale, scale, scale);
	}
    public void SetBuilding(RTSBuilderObjectUX building_, BuilderTerrain terrain_)
	{
		_building = building_;
		_terrain = terrain_;

		UpdatePosition();

	    // The building's Proto must be a ProtoBuilding, since proto is dereferenced straight away.
	    var proto = _building.Proto as ProtoBuilding;
	    var card = proto.AssociatedProtoCard;
        if(card != null)
        {
            _title = card.ProtoUx.FriendlyName;
        }
        else
        {
            _title = string.Empty;
        }

		SetTitle(_title);
        SetSubtext(string.Empty);
    }

	private void SetTitle(string txt)
	{
		// Every entry in TitleTexts receives the same string.
		for (int i = 0; i < TitleTexts.Length; i++)
		{
			TitleTexts[i].text = txt;
		}
	}

    public void SetSubtext(string txt)
    {
        if(Subtext != null)
            Subtext.text = txt;
    }

    private void Start()
	{
	}


	private void LateUpdate()
	{
		if (BuilderOverlay.sAmbientDebug)
		{
			// The null checks run before the direct cast, which requires SimObject to be an
			// RTSBuilderObject.
			if (_building != null && _building.SimObject != null &&
				((EVVONEX.PELMEVEL.RTS.RTSBuilderObject)_building.SimObject).Task != EVVONEX.PELMEVEL.RTS.RTSBuildingTask.Idle)
			{
				EVVONEX.PELMEVEL.RTS.RTSBuilderObject simobj = _building.SimObject as EVVONEX.PELMEVEL.RTS.RTSBuilderObject;
				int secs = 0;
				secs = EVVONEX.Core.Time.TimeUtils.ToFixedPointNumber(simobj.TaskTimeRemaining).ToInt();
                // Example: a title "Farm" with a converted value of 12 reads "Farm (12s)".
                SetTitle(_title + " (" + secs + "s)");
			}
			else
			{
			    // Resetting to the stored title keeps a stale time suffix off idle buildings.
			    SetTitle(_title);
			}
		}

		UpdatePosition();
	}

}
