namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 全局静态变量
    /// </summary>
    public static class GlobalStaticVariable
    {
        /// <summary>
        /// 日志身份: 管理员身份记录日志, 其他身份把SQL错误抛给调用方
        /// </summary>
        public static LogIdentityEnums LogIdentity = LogIdentityEnums.AdminIdentity;
    }

    public enum LogIdentityEnums
    {
        AdminIdentity,
        ClientIdentity
    }
}
