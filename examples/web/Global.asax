<%@ Application Language="C#" %>
<script runat="server">
    // 记录请求中未处理的错误（Log\LogSql\ 下）
    void Application_Error(object sender, EventArgs e)
    {
        Bamboo.WebLibrary.Log.Write();
    }
</script>
