<%@ Page Language="C#" AutoEventWireup="true" Inherits="E_Forms.Layout" %>
