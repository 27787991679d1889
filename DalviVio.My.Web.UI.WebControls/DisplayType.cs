/*
 * Names three button styles, LinkButton, Button and ImageButton, valued 0 to 2.
 */
namespace DalviVio.My.Web.UI.WebControls
{
    public enum DisplayType
    {
        LinkButton,
        Button,
        ImageButton
    }
}
