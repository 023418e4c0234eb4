<%@ Assembly Name="DORDAREN.FastSPWeb.2007" %>
<%@ Application Language="C#" Inherits="DORDAREN.FastSPWeb.Global" %>
