<%@ WebHandler Language="C#" Class="E_Forms.Handlers.BusinessProcessImporter" %>
