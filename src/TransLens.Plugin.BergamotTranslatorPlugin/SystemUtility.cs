/*
 * Facts about the machine that decide whether the offline engine can run here.
 */
using System.Runtime.InteropServices;

namespace TransLens.Plugin.BergamotTranslatorPlugin;

/// <summary>
/// 本机系统信息。
/// </summary>
internal static class SystemUtility
{
    /// <summary>
    /// 判断操作系统是否为 x64；离线翻译引擎只提供 x64 原生库。
    /// </summary>
    public static bool IsX64Machine() => RuntimeInformation.OSArchitecture == Architecture.X64;
}
