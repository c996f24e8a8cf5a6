/*
 * Holds the cloud implementation registered from outside Core; Require returns it, or throws
 * InvalidOperationException while none is set.
 */
using NorviZo.Contracts.Cloud;

namespace NorviZo.Core.Cloud
{
    /// <summary>页面层注入的云功能实现；Core 不直接引用具体云 SDK 实现类。</summary>
    public static class CloudRuntime
    {
        public static ICloudRuntime Handler { get; set; }

        public static ICloudRuntime Require()
        {
            if (Handler == null)
                throw new System.InvalidOperationException("云模块未注册。");
            return Handler;
        }
    }
}
