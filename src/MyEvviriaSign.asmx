<%@ WebService Language="C#" CodeBehind="MyEvviriaSign.asmx.cs" Class="PrineRix.Service1" %>
