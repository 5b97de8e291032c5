using UnityEngine;
using UnityEngine.UI;
 
/// <summary>
/// Clears the mesh on every rebuild, so it draws nothing but stays a Graphic that raycasts can hit.
/// </summary>
[ExecuteInEditMode]  // this will run in edit mode as well, for making sure the effect will work while changing it, otherwise if you remove this, it will work only while runtime
public class InvisibleImage : Graphic {
 
    protected override void OnPopulateMesh(VertexHelper vh) {
        // hide it!
        vh.Clear();
    }
}
