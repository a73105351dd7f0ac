// Stand-in for the host's Maps.Common.Services libraries, which are not here: a service registry,
// the configuration service serving the settings objects it was given, the project service
// interface, console logging and the histogram settings.
using System;
using System.Collections.Generic;
using System.Linq;

using Maps.Plugins.Interfaces;

namespace Maps.Common.Services
{
    public static class MapsServices
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static void Register<T>(T service)
        {
            services[typeof(T)] = service;
        }

        public static T GetService<T>()
        {
            return (T)services[typeof(T)];
        }
    }

    public interface IConfigurationService
    {
        T GetSettings<T>();
    }

    public class ConfigurationService : IConfigurationService
    {
        private readonly object[] settings;

        public ConfigurationService(params object[] settings)
        {
            this.settings = settings;
        }

        public T GetSettings<T>()
        {
            return settings.OfType<T>().First();
        }
    }

    public interface IProjectService
    {
        IProject CurrentProject { get; }

        event EventHandler CurrentProjectChanging;
    }
}

namespace Maps.Common.Services.Logging
{
    public enum Originator
    {
        Plugin
    }

    public interface ILoggingService
    {
        void LogInfo(string message, Originator originator);
        void LogWarning(string message, Originator originator, Exception exception);
        void LogError(string message, Originator originator, Exception exception);
    }

    public class ConsoleLoggingService : ILoggingService
    {
        public void LogInfo(string message, Originator originator)
        {
            Write("INFO", message, originator, null);
        }

        public void LogWarning(string message, Originator originator, Exception exception)
        {
            Write("WARNING", message, originator, exception);
        }

        public void LogError(string message, Originator originator, Exception exception)
        {
            Write("ERROR", message, originator, exception);
        }

        private static void Write(string level, string message, Originator originator, Exception exception)
        {
            Console.WriteLine($"{level} [{originator}] {message}" + (exception == null ? "" : $": {exception.GetType().Name}: {exception.Message}"));
        }
    }
}

namespace Maps.Common.PerseusBase.Settings
{
    public interface IHistogramSettings
    {
        double BlackTailPercent { get; }
        double WhiteTailPercent { get; }
    }

    public record HistogramSettings(double BlackTailPercent, double WhiteTailPercent) : IHistogramSettings;
}
