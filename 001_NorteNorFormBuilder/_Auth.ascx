<%@ Control Language="C#" AutoEventWireup="false" Inherits="NorteNor.FormBuilder.ModuleBase" %>
