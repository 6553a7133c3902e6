using System;
using System.Reflection;

namespace TelriZo
{
    public static class AppInfo
    {
        public static string Name
        {
            get { return Assembly.GetExecutingAssembly().GetName().Name; }
        }

        public static string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }
    }

    public class ThreadSafety
    {
        public T RunWithTimeout<T>(Func<T> F, int Timeout, out bool Completed)
        {
            return PelneZa.PelneZa.RunWithTimeout(F, Timeout, out Completed);
        }
    }
}
