/*
 * Reads --parent-process-id=N from the command line, logs the build's bitness, and hands control
 * to MusicProvider.Start, which does not return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Linq;

namespace BGMHelper
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            int parentProcessId = 0;
            AppCommandLineArgs argMap = new AppCommandLineArgs();
            if (argMap.TryGetValue("--parent-process-id", out var parentPid))
            {
                // A missing or non-numeric value leaves 0, which turns off the parent watch.
                int.TryParse(parentPid, out parentProcessId);
            }
            string arch = IntPtr.Size == 8 ? "x64" : "x86";
            Tools.Instance().Debug($"BGMHelper_{arch} Start With Parent ProcessId:{parentProcessId}");
            new MusicProvider().Start(parentProcessId);
        }
    }

    /// <summary>
    /// 应用启动时，命令行参数解析后存储的Map数据结构
    /// 格式：--key=value
    /// </summary>
    public class AppCommandLineArgs : Dictionary<string, string>
    {
        public AppCommandLineArgs()
        {
            // Only arguments that split on "=" into exactly two non-empty parts are kept.
            // "--a=b=c" and "--a=" are dropped, and a repeated key keeps its last value.
            Environment.GetCommandLineArgs()
            .Select(p => p.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length == 2)
            .ToList()
            .ForEach(p => this[p[0]] = p[1]);
        }
    }
}
