// Stand-in for Topshelf and Topshelf.Log4Net, which are not served: it runs the configured service
// in the console until Ctrl+C and logs through log4net. Installing as a Windows service needs the
// Windows service manager, a host that is not here, so the settings for it are kept and not used.
using log4net;
using log4net.Config;
using System;
using System.IO;
using System.Threading;
using Topshelf.Logging;

namespace Topshelf
{
    public static class HostFactory
    {
        /// <summary>
        /// The command line is not read, so Topshelf's install, uninstall and other verbs do
        /// nothing here, and nothing is returned, whereas the public Run parses them and returns an
        /// exit code.
        /// </summary>
        public static void Run(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            configure(configurator);
            configurator.RunService();
        }
    }

    public class HostConfigurator
    {
        internal Action RunService;
        string _serviceName;

        public void Service<T>(Action<ServiceConfigurator<T>> configure)
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            RunService = () => service.Run(_serviceName);
        }

        public void SetServiceName(string name)
        {
            _serviceName = name;
        }

        public void SetDisplayName(string name)
        {
        }

        public void RunAsLocalService()
        {
        }

        public void StartAutomatically()
        {
        }
    }

    public class ServiceConfigurator<T>
    {
        Func<string, T> _factory;
        Action<T> _start;
        Action<T> _stop;

        public void ConstructUsing(Func<string, T> factory)
        {
            _factory = factory;
        }

        public void WhenStarted(Action<T> start)
        {
            _start = start;
        }

        public void WhenStopped(Action<T> stop)
        {
            _stop = stop;
        }

        internal void Run(string name)
        {
            var log = HostLogger.Get<HostConfigurator>();
            var stopping = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopping.Set();
            };

            var service = _factory(name);
            _start(service);
            log.Info("The " + name + " service is now running, press Control+C to exit.");

            stopping.WaitOne();
            log.Info("Control+C detected, attempting to stop the service.");
            _stop(service);
            log.Info("The " + name + " service has stopped.");
        }
    }
}

namespace Topshelf.Log4Net
{
    public static class Log4NetConfigurationExtensions
    {
        /// <summary>
        /// Configures log4net from the file in the program's folder.
        /// </summary>
        public static void UseLog4Net(this HostConfigurator configurator, string configFile)
        {
            XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFile)));
        }
    }
}

namespace Topshelf.Logging
{
    public static class HostLogger
    {
        public static LogWriter Get<T>()
        {
            return new LogWriter(LogManager.GetLogger(typeof(T)));
        }
    }

    public class LogWriter
    {
        readonly ILog _log;

        internal LogWriter(ILog log)
        {
            _log = log;
        }

        public void Info(object message)
        {
            _log.Info(message);
        }

        public void Warn(object message)
        {
            _log.Warn(message);
        }

        public void Error(object message, Exception exception)
        {
            _log.Error(message, exception);
        }
    }
}
