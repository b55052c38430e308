namespace MineFen
{
    /// <summary>
    /// 公告面板的本地页面（未配置公告地址时使用）。
    /// </summary>
    internal static class NoticeHtml
    {
        public static string BuildEmpty(Config cfg)
        {
            return "<html><head><meta charset=\"utf-8\"></head>"
                + "<body style=\"margin:0;background:#140a06;color:#c4a888;font-family:KaiTi,serif;text-align:center\">"
                + "<div style=\"padding-top:80px;font-size:22px;color:#ffe0a0\">" + cfg.GameName + "</div>"
                + "<div style=\"padding-top:14px;font-size:15px\">暂无公告</div>"
                + "</body></html>";
        }
    }
}
