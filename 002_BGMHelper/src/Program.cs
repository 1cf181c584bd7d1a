/*
 * Reads an optional --parent-process-id=<pid> argument and passes it to PositionChecker.Start,
 * which never returns; a missing or unparsable value gives 0.
 */
using System.IO.MemoryMappedFiles;

namespace BGMHelper
{
    class Program
    {
        static void Main(string[] args)
        {
            var argMap = new AppCommandLineArgs();
            int parent_process_id = 0;
            if(argMap.TryGetValue("--parent-process-id",out string parentPid))
            {
                int.TryParse(parentPid, out parent_process_id);
            }
            System.Console.WriteLine($"BGMHelper Start With Parent ProcessId:{parent_process_id}");
            PositionChecker.Start(parent_process_id);
        }
    }
}
