/*
 * Names two modes, Display and Edit, valued 0 and 1.
 */
namespace DalviVio.My.Web.UI.WebControls
{
    public enum DisplayModes
    {
        Display,
        Edit
    }
}
