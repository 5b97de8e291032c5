/// <summary>
/// What the map grid overlay (MapGridUX) is showing: placement while building, landing cells
/// while deploying or attacking in battle, or the editor's grid designer and debug views.
/// </summary>
public enum MapGridDisplayMode
{
    Builder,
    BattleDeploy,
    BattleAttack,
    GridDesigner,
    Debug
}
