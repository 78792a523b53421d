<%@ WebService Language="C#" CodeBehind="VpMediaService.asmx.cs" Class="VerticalPlatformMedia.VpMediaService" %>
