/*
 * Size units from bytes to gigabytes, valued 0 to 3.
 */
namespace DalviVio.My.Web.UI.WebControls.Utils
{
    enum Units
    {
        Bytes,
        KB,
        MB,
        GB,
    }
}
