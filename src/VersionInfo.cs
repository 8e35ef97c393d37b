/*
 * Exposes version strings. Core asks the native library on every access, while Sdk and Spec are
 * fixed constants.
 */
using System;
using System.Runtime.InteropServices;

namespace FenleVo
{
    public static class VersionInfo
    {
        /// <summary>Core 库版本号 (GarlavexUa_GetVersion 返回的字符串, 例如 "0.5.0")</summary>
        public static string Core => Marshal.PtrToStringUTF8(DLL.GarlavexUa_GetVersion()) ?? "";

        /// <summary>SDK 包版本号 (.csproj 里的 &lt;Version&gt;)</summary>
        public static string Sdk => "0.5.0";

        /// <summary>OPC UA 协议规范版本 (用于跨厂商/MES 互操作对齐)</summary>
        public static string Spec => "1.05";

        /// <summary>
        /// Looks up the name natively on each call. A null pointer from the library becomes "",
        /// because PtrToStringUTF8 returns null for IntPtr.Zero.
        /// </summary>
        public static string StatusName(StatusCode code)
            => Marshal.PtrToStringUTF8(DLL.GarlavexUa_StatusName((uint)code)) ?? "";
    }
}
