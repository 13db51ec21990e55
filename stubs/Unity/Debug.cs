// Stand-in for Unity's Debug: log lines printed to the console as [Unity], [Unity warning], [Unity error].
namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => System.Console.Out.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => System.Console.Out.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => System.Console.Out.WriteLine("[Unity error] " + message);
    }
}
