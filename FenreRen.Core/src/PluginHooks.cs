using System;

namespace FenreRen.Core
{
    /// <summary>
    /// 核心引擎不引用 BepInEx：插件在 Awake 里把日志接到这里，核心调用时判空。
    /// </summary>
    public static class PluginHooks
    {
        public static Action<string> LogInfo;
        public static Action<string> LogWarn;

        internal static void Info(string m) { var a = LogInfo; if (a != null) a(m); }
        internal static void Warn(string m) { var a = LogWarn; if (a != null) a(m); }
    }
}
