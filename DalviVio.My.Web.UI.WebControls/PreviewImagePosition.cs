namespace DalviVio.My.Web.UI.WebControls
{
    /// <summary>
    /// Position of image preview
    /// </summary>
    public enum PreviewImagePosition
    {
        /// <summary>
        /// Top is 0, so an unset value means Top.
        /// </summary>
        Top,
        Bottom
    }
}
