<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="../../../wurfl/testharness1/WebForm9.aspx.cs" Inherits="norbetra.sysaren.wurfl.testharness1.RedCircleWebForm" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>RedCircle</title></head>
<body>
    <form id="form1" runat="server">
        <asp:DropDownList ID="cboUserAgent" runat="server" />
        <asp:DropDownList ID="cboCapabilities" runat="server" />
        <asp:Button ID="butGetCapability" runat="server" Text="Get capability" OnClick="butGetCapability_Click" />
        <asp:Label ID="lblResponse" runat="server" />
        <br />
        <asp:Button ID="butClearLog" runat="server" Text="Clear log" OnClick="butClearLog_Click" />
        <br />
        <asp:TextBox ID="txtLog" runat="server" TextMode="MultiLine" Rows="20" Columns="80" />
    </form>
</body>
</html>
