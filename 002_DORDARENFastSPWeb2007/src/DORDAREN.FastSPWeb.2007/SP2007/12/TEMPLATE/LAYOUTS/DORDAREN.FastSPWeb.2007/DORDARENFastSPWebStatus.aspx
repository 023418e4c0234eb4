<%@ Assembly Name="DORDAREN.FastSPWeb.2007" %>
<%@ Page Language="C#" Inherits="DORDAREN.FastSPWeb.SP2007._12.TEMPLATE.LAYOUTS.DORDARENFastSPWebStatus" %>
<html>
<head><title>DORDAREN FastSPWeb status</title></head>
<body>
<form id="form1" runat="server">
<p>Cached webs: <asp:Label ID="Label1" runat="server" EnableViewState="false" /></p>
<p>Queued tasks: <asp:Label ID="Label2" runat="server" EnableViewState="false" /></p>
<p>Waits for a thread: <asp:Label ID="Label4" runat="server" EnableViewState="false" /></p>
<p>Threads waiting: <asp:Label ID="ux_NumOfStartedThreads" runat="server" EnableViewState="false" /></p>
<p>Threads running: <asp:Label ID="ux_NumOfRunningThreads" runat="server" EnableViewState="false" /></p>
<p>Max copies of elevated web: <asp:TextBox ID="TextBox1" runat="server" /> <asp:Button ID="Button1" runat="server" Text="Set" OnClick="Button1_Click" /></p>
<p>Started threads: <asp:TextBox ID="TextBox2" runat="server" /> <asp:Button ID="Button2" runat="server" Text="Start" OnClick="Button2_Click" /></p>
<p>Cached webs:<br /><asp:ListBox ID="CachedWebObjects" runat="server" EnableViewState="false" /></p>
<p>Cached items:<br /><asp:ListBox ID="CachedListCollectionObjects" runat="server" EnableViewState="false" /></p>
<p>Cached lists:<br /><asp:ListBox ID="CachedListsObjects" runat="server" EnableViewState="false" /></p>
</form>
</body>
</html>
