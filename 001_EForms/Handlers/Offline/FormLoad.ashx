<%@ WebHandler Language="C#" Class="Offline.FormLoad" %>
