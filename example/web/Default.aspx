<%@ Page Language="C#" AutoEventWireup="false" Inherits="DalviVio.My.Example.FormPage" Culture="auto:en-US" UICulture="auto:en-US" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>DalviVio.My example form</title>
</head>
<body>
    <form id="form1" runat="server" enctype="multipart/form-data">
        <p>Attachment: <asp:PlaceHolder ID="AttachmentHolder" runat="server" /></p>
        <p>Country (DalviVio.My): <asp:DropDownList ID="COUNTRY_MY" runat="server" DataTextField="name" DataValueField="code" /></p>
        <p>Country (DalviVio.My.Web.UI.WebControls): <asp:DropDownList ID="COUNTRY_WEBCONTROLS" runat="server" DataTextField="name" DataValueField="code" /></p>
        <p>Name (required): <asp:TextBox ID="REQ_NAME" runat="server" ToolTip="Name" /></p>
        <p>Code (read-only): <asp:TextBox ID="RO_CODE" runat="server" Text="A-1" /></p>
        <p>Note (hidden): <asp:TextBox ID="HID_NOTE" runat="server" /></p>
        <asp:Button ID="SUBMIT" runat="server" Text="Submit" ValidationGroup="WFGENPage" />
        <asp:Label ID="RESULT" runat="server" />
    </form>
</body>
</html>
