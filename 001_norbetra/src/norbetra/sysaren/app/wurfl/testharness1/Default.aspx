<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="norbetra.sysaren.app.wurfl.testharness1._Default" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>WURFL test harness</title></head>
<body>
    <form id="form1" runat="server">
        <a href="WebForm1.aspx">Albezo.Wurfl</a><br />
        <a href="WebForm5.aspx">WURFL API</a><br />
        <a href="WebForm9.aspx">RedCircle</a>
    </form>
</body>
</html>
