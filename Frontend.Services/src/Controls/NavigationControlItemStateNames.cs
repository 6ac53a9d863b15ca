namespace Frontend.Services.Controls
{
    /// <summary>
    /// The expansion states of a NavigationControlItem, named as its ExpansionStates visual states.
    /// </summary>
    public enum NavigationControlItemStateNames
    {
        Collapsed,
        Expanded,
        Compacted
    }
}
