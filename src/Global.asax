<%@ Application Language="C#" Inherits="WebService.Global" %>
