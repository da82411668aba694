<%@ Application Inherits="WSDocumentManager.Global" Language="C#" %>
