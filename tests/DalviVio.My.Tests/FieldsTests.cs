/*
 * Checks how Fields matches control IDs against its comma-separated patterns. The page has six
 * text boxes plus a user control holding NAME. xUnit creates a new instance per test, so each test
 * starts from a new page. Hidden runs the hidden rule and returns the page-level IDs it hid.
 */
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using DalviVio.My.Web.UI.WebForms;
using Xunit;

namespace DalviVio.My.Tests
{
    public class FieldsTests
    {
        private static readonly string[] PageFieldIds = { "TXT_A", "TXT_B", "AXB", "AB", "AXBC", "OTHER" };
        private readonly Page page = new Page();
        private readonly TextBox nameInUserControl = new TextBox { ID = "NAME" };

        public FieldsTests()
        {
            foreach (var id in PageFieldIds)
            {
                page.Controls.Add(new TextBox { ID = id });
            }
            var userControl = new UserControl { ID = "UC" };
            userControl.Controls.Add(nameInUserControl);
            page.Controls.Add(userControl);
        }

        private string[] Hidden(string pattern)
        {
            new Fields(page, null) { HiddenFieldsPattern = pattern }.HiddenFieldsExecute();
            return PageFieldIds.Where(id => !page.FindControl(id).Visible).ToArray();
        }

        [Fact]
        public void StarPicksEveryField()
        {
            // * hides every page field and also reaches the field inside the user control.
            Assert.Equal(PageFieldIds, Hidden("*"));
            Assert.False(nameInUserControl.Visible);
        }

        [Fact]
        public void CaretRuleRemovesThePrefixedFieldsPickedBefore()
        {
            // A ^ rule alone picks nothing. After *, it removes the TXT_ fields from those already
            // picked.
            Assert.Empty(Hidden("^TXT_*"));
            Assert.Equal(new[] { "AXB", "AB", "AXBC", "OTHER" }, Hidden("*,^TXT_*"));
        }

        [Fact]
        public void InnerStarMatchesAWholeNameOnly()
        {
            // a*b matches AXB and AB but not AXBC, so the text after the star must reach the end
            // of the name; case is ignored. The read-only rule also sets the given back color.
            new Fields(page, null) { ReadOnlyFieldsPattern = "a*b", ReadOnlyBackColor = System.Drawing.Color.Gray }.ReadOnlyFieldsExecute();

            Assert.Equal(new[] { "AXB", "AB" }, PageFieldIds.Where(id => ((TextBox)page.FindControl(id)).ReadOnly));
            Assert.Equal(System.Drawing.Color.Gray, ((TextBox)page.FindControl("AB")).BackColor);
        }

        [Fact]
        public void UserControlFieldIsNamedThroughItsUserControl()
        {
            // The user control's field is named UC.NAME, and it hides no page-level field.
            Assert.Empty(Hidden("UC.NAME"));
            Assert.False(nameInUserControl.Visible);
        }
    }
}
