namespace BelveRo.App.Controls;

/// <summary>Earth scene drawing.</summary>
public static partial class Earth
{
    #region The coastline and the area fill

    internal sealed partial class AreaIndex
    {
        /// <summary>The areas that could cover a point, and a flag for each.</summary>
        private sealed partial record LitAreas;
    }

    #endregion
}
