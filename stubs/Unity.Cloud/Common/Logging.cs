// Stand-in for the Cloud SDK's Common library: loggers named after their type, writing to standard error.
using System;

namespace Unity.Cloud.Common
{
    public sealed class UCLogger
    {
        readonly string m_Name;

        internal UCLogger(string name)
        {
            m_Name = name;
        }

        public void LogWarning(object message) => Console.Error.WriteLine($"[{m_Name}] Warning: {message}");

        public void LogError(object message) => Console.Error.WriteLine($"[{m_Name}] Error: {message}");
    }

    public static class LoggerProvider
    {
        public static UCLogger GetLogger<T>() => new UCLogger(typeof(T).Name);

        public static UCLogger GetLogger(string name) => new UCLogger(name);
    }
}
