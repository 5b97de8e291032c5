namespace EVVONEX.PELMEVEL.RTS.ProtoData
{
    /// <summary>
    /// The nine places on screen a quest dialog, its images and its slide-in/slide-out animation
    /// can be anchored to. Stored in the proto data as an int (ShowDialogDefinition), so the order
    /// is the row-by-row order of ProtoDialog.PivotPresets: top row, centre row, bottom row, each
    /// left to right.
    /// </summary>
    public enum DialogLocations
    {
        TopLeft,
        TopCenter,
        TopRight,
        CenterLeft,
        Center,
        CenterRight,
        BottomLeft,
        BottomCenter,
        BottomRight,
    }
}
