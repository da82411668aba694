<%@ WebHandler Language="C#" Class="WSDocumentManager.GetFile" %>
