namespace Bamboo.WebLibrary
{
    /// <summary>
    /// 事件级别
    /// </summary>
    public enum EventLevelCode
    {
        /// <summary>
        /// 错误
        /// </summary>
        Error
    }
}
