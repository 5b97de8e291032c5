/// <summary>
/// What the editor's grid designer does to the cells under its cursor
/// (MapGridUX.GridDesignerToggleCells): flip them, or set them enabled or disabled.
/// </summary>
public enum MapGridCursorMode
{
    Toggle,
    Enable,
    Disable
}
