/*
 * Starts the host process: it prepares directories and logging, then builds a Kestrel gRPC server
 * on a loopback port picked by the operating system and hands that port to a ServiceHost. The
 * ServiceHost is created first because its phd and phcls members back the two gRPC service
 * singletons. It is given the app logger after Build, executed after StartAsync, and stopped from
 * the ApplicationStopping callback. SIGINT, SIGTERM, SIGQUIT and process exit all lead to
 * StopApplication. Logging settings come from a plist in the user or system config directory, or
 * from an emergency mode that logs everything; when a log directory is unusable, logging falls
 * back to syslog and a diagnostics logger.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Net;
using System.Linq;
using System.Json;
using HostUtilities;
using ProxyPortLog;
using LinuxUtils;
using Proxy.Mono.Utility.EvvorioCom;
using Proxy.Mono.Utility.EvvorioLog;
using Proxy.Mono.Linux.DebugLogSettings;
using Proxy.Mono.Utility;
using System.Diagnostics;

namespace Phd
{
    public class Program
    {
        /// <summary>
        /// Set right after Build so the running app is reachable through this static.
        /// </summary>
        public static IHost? _mshost;
        /// <summary>
        /// Shared base for the settings file name (hostservice.logging.plist) and for the file
        /// logger's log files.
        /// </summary>
        private const string LogBaseName = "hostservice";

        public static async Task Main(string[] args)
        {
            // Both handlers are attached before any setup work, so failures during startup are
            // also reported.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            try
            {
                // make sure permissions are set for directories, as the settings dir may be created by other programs
                // with only default "userid.groupid" (501.20) permissions, we need to restore mode 777
                Dirs.MakeSureDirectoryExistsAndHasPermissions(Dirs.SettingsDirectory, "777");
                Dirs.MakeSureDirectoryExistsAndHasPermissions(Dirs.ContentRootDirectory, "777");
                // Runs before the version banner is logged, so that line reaches the configured
                // logger.
                SetupLogging();

                // Fixed number that only appears in the startup banner.
                int buildBlockNo = 1025;
                Process process = Process.GetCurrentProcess();
                string strVersion = (new EvvorioAssembly()).GetVersion();
                string strConsoleMessage = string.Format("Phd Version: {0}, Block No: {1}, PID: {2}", strVersion, buildBlockNo, process.Id);
                Console.WriteLine(strConsoleMessage);
                Proxy.Debug.Log.WriteError(strConsoleMessage);
                // create builder, setting content root to the content root directory
                var builder = WebApplication.CreateBuilder(new WebApplicationOptions
                {
                    ContentRootPath = Dirs.ContentRootDirectory
                });

                builder.WebHost
                        .ConfigureKestrel(options =>
                        {
                            // Port 0 lets the OS choose a free loopback port, and the real address
                            // is read back after StartAsync. HTTP/2 only, because gRPC needs
                            // HTTP/2 and a cleartext endpoint cannot negotiate the protocol.
                            options.Listen(IPAddress.Loopback, 0,
                                o => o.Protocols = HttpProtocols.Http2);
                        })
                        .ConfigureAppConfiguration((hostingContext, config) =>
                        {
                            // Turns off reloading configuration when its files change.
                            config.AddInMemoryCollection(

                                         new Dictionary<string, string>
                                         {
                                             ["hostBuilder:reloadConfigOnChange"] = "false",
                                         }
                                    );
                        });

                builder.Services
                    .AddGrpcReflection();

                // Must exist before service registration because its phd and phcls members are
                // injected into the singletons below.
                ServiceHost serviceHost = new ServiceHost();

                builder.Services.AddGrpc();
                // Instances are registered rather than types, so the endpoints mapped below use
                // these exact objects bound to serviceHost.
                builder.Services.AddSingleton(new PhdServiceImpl(serviceHost.phd));
                builder.Services.AddSingleton(new PhClsServiceImpl(serviceHost.phcls));

                var app = builder.Build();
                _mshost = app;

                // before StartAsync, call MapGrpcService
                app.MapGrpcService<PhdServiceImpl>();
                app.MapGrpcService<PhClsServiceImpl>();
                app.MapGrpcReflectionService();
                app.MapGet("/", () => "Communication with gRPC endpoints must be made through a gRPC client. To learn how to create a client, visit: https://go.microsoft.com/fwlink/?linkid=2086909");

                // Needs app.Logger, so it can only run after Build, and it runs before the server
                // starts.
                serviceHost.Init(app.Logger);

                var lifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
                var shutdownSignalRegistrations = new List<PosixSignalRegistration>();
                // Setting Cancel suppresses the runtime's default termination, so shutdown goes
                // through StopApplication and the stopping callbacks below.
                shutdownSignalRegistrations.Add(PosixSignalRegistration.Create(PosixSignal.SIGINT, context =>
                {
                    Console.Error.WriteLine("Received SIGINT");
                    context.Cancel = true;
                    lifetime.StopApplication();
                }));
                shutdownSignalRegistrations.Add(PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
                {
                    Console.Error.WriteLine("Received SIGTERM");
                    context.Cancel = true;
                    lifetime.StopApplication();
                }));
                shutdownSignalRegistrations.Add(PosixSignalRegistration.Create(PosixSignal.SIGQUIT, context =>
                {
                    Console.Error.WriteLine("Received SIGQUIT");
                    context.Cancel = true;
                    lifetime.StopApplication();
                }));
                AppDomain.CurrentDomain.ProcessExit += (_, __) => lifetime.StopApplication();
                lifetime.ApplicationStopping.Register(() => Console.Error.WriteLine("Stopping..."));
                // Blocks the stopping callback until ServiceHost has stopped; with
                // CancellationToken.None the wait has no time limit.
                lifetime.ApplicationStopping.Register(() => serviceHost.StopAsync(CancellationToken.None).Wait());
                lifetime.ApplicationStopped.Register(() => Console.Error.WriteLine("Stopped."));
                lifetime.ApplicationStarted.Register(() => Console.Error.WriteLine("Started."));

                await app.StartAsync();

                string address = app.Services.GetService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features
                     .Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>().Addresses.First();
                Console.WriteLine($"Kestrel is listening on address: {address}");

                // peel off port number after kestrel port since can run on multiple addresses without changing execute call to get port number.
                int portPos = address.LastIndexOf(':');
                int port = int.Parse(address.Substring(portPos + 1));

                // check for problems executing hostService - if problems, return from Main.
                if (!serviceHost.Execute(port, lifetime.ApplicationStopping))
                    return;

                // Returns once the stopping token fires, whether from a signal, process exit or a
                // StopApplication call.
                await app.WaitForShutdownAsync(lifetime.ApplicationStopping);
                Console.WriteLine("Shutdown is triggered via Ctrl+C or SIGTERM");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Main caught exception: {e.Message}, HResult: 0x{e.HResult:X}, StackTrace:\r{e.StackTrace}");
                // Logging is re-initialized in emergency mode so the exception is written with the
                // debug level and every flag set.
                SetupLogging(true);
                Proxy.Debug.Log.WriteInfo("Main caught exception:");
                Proxy.Debug.Log.WriteException(e);
            }
            finally
            {
                // The port is cleared before logging shuts down, so ClearSharedPort's own log
                // lines can still be written.
                ClearSharedPort();
                ShutdownLogging();
            }
        }

        /// <summary>
        /// Builds a generic host that runs ServiceHost as a hosted service.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
                    Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)
                        .ConfigureServices((hostContext, services) =>
                        {
                            services.AddHostedService<ServiceHost>();
                        });

        /// <summary>
        /// Can be called more than once; each call first resets the level and flags, then
        /// configures the logger again.
        /// </summary>
        public static void SetupLogging(bool Emergency = false)
        {
            // Emergency means that no settings directory was found or writable and no systemd config directory was found, so just log to syslog and stdout/stderr
            Console.WriteLine("");
            Console.WriteLine(String.Format("---------- {0} ----------------------------------------", DateTime.Now.ToString()));
            // default log level is NoLogging so no log output until Log.LogLevel is set

            LogManager.LogLevel = Proxy.Mono.Utility.EvvorioLog.LogLevel.NoLogging;
            LogManager.DebugFlags = 0L;

            // check for emergencies
            string strEmergency = Emergency ? " (Emergency)" : "";

            try
            {
                if (!Emergency)
                {
                    // The user settings file wins over the system one. If neither exists, the
                    // level stays NoLogging.
                    var ServiceLogSettingsFileName = LogBaseName + ".logging.plist";
                    var UserLogSettingsPath = Path.Combine(Dirs.UserLogConfigDirectory, ServiceLogSettingsFileName);
                    var SystemLogSettingsPath = Path.Combine(Dirs.SystemLogConfigDirectory, ServiceLogSettingsFileName);
                    DebugLogSettings debugLogSettings = new DebugLogSettings();
                    if (File.Exists(UserLogSettingsPath))
                    {
                        debugLogSettings.LoadLogSettings(UserLogSettingsPath);
                    }
                    else if (File.Exists(SystemLogSettingsPath))
                    {
                        debugLogSettings.LoadLogSettings(SystemLogSettingsPath);
                    }
                }
                else
                {
                    LogManager.LogLevel = Proxy.Mono.Utility.EvvorioLog.LogLevel.Debug;
                    // Emergency mode turns on all 64 debug flag bits.
                    LogManager.DebugFlags = 0xFFFFFFFFFFFFFFFFL;
                }

                string logPath = Dirs.LogsDirectory;
                if (!Utilities.IsDirectoryWritableNoThrow(logPath))
                {
                    // Thrown into the catch below, which switches to syslog and the diagnostics
                    // logger.
                    throw new Exception(String.Format("SetupLogging{0} Failed to find write-accessible log directory", strEmergency));
                }
                {
                    Console.WriteLine(String.Format("SetupLogging{0} found writable directory {1}", strEmergency, logPath));
                    // need to make logs directory accessible by anyone
                    ProcessStartInfo chmodInfo = new ProcessStartInfo("chmod");
                    chmodInfo.ArgumentList.Add("g=rwx,o=rwx");
                    chmodInfo.ArgumentList.Add(logPath);
                    using (Process chmod = Process.Start(chmodInfo))
                        chmod.WaitForExit();

                    // create linux file logger in the logs directory
                    LinuxFileLogger.Setup(logPath, LogBaseName, LogManager.LogLevel);
                }

                // The file logger is installed only after the directory check and Setup have both
                // succeeded.
                LogManager.EvvorioLog = new LinuxFileLogger("Phd");
                InstanceLogger il = new InstanceLogger(Log.Logger);
                il.WriteInfo("SetupLogging{0} complete", strEmergency);
            }
            catch (Exception ex)
            {
                // log file still not available, so try syslog
                string logMsg = string.Format("Phs SetupLogging{0} Failed setup logging: {1} - {2}", strEmergency, ex, ex.Message);
                Console.WriteLine(logMsg);
                LinuxFileLogger.WriteErrorToSyslog(logMsg);
                // Fallback logger used whenever any step above throws.
                LogManager.EvvorioLog = new SystemDiagnosticsLogger();
                Proxy.Debug.Log.WriteError("Phd SetupLogging{0} Failed setup logging: {1} - {2}", strEmergency, ex, ex.Message);
            }
        }

        /// <summary>
        /// Applies a new log level immediately by reinitializing the linux log file.
        /// Note that this call does not check the plist log settings file for a log level change.
        /// </summary>
        /// <param name="level">The new log level to apply to the LinuxFileLogger</param>
        /// <returns>true if the new level was applied, false otherwise</returns>
        public static bool ApplyFileLogLevel(Proxy.Mono.Utility.EvvorioLog.LogLevel level)
        {
            // Only the file logger is set up again; LogManager.LogLevel is left as it is. Every
            // failure is reported as false instead of being thrown.
            try
            {
                string logPath = Dirs.LogsDirectory;
                if (!Utilities.IsDirectoryWritableNoThrow(logPath))
                {
                    Proxy.Debug.Log.WriteError("Phd ApplyFileLogLevel found no write-accessible log directory {0}", logPath);
                    return false;
                }
                LinuxFileLogger.Setup(logPath, LogBaseName, level);
                return true;
            }
            catch (Exception ex)
            {
                string logMsg = string.Format("Phd ApplyFileLogLevel failed to apply level {0}: {1}", level, ex.Message);
                Console.WriteLine(logMsg);
                LinuxFileLogger.WriteErrorToSyslog(logMsg);
                Proxy.Debug.Log.WriteError(logMsg);
                return false;
            }
        }

        /// <summary>
        /// Application shutdown: Free log file(s)
        /// </summary>
        static void ShutdownLogging()
        {
            Proxy.Debug.Log.WriteInfo("Phd ShutdownLogging");
            // Runs after the info line above, so that line can still reach the log file.
            LinuxFileLogger.Shutdown();
        }

        static void ClearSharedPort()
        {
            try
            {
                Proxy.Debug.Log.WriteInfo("Phd ClearSharedPort");
                // Failures are logged and swallowed, so cleanup that follows (ShutdownLogging)
                // still runs.
                PortSharing.ClearSharedPort();
            }
            catch (Exception e)
            {
                Proxy.Debug.Log.WriteError("Phd Main: Failed to clear shared port");
                Proxy.Debug.Log.WriteException(e);
            }
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            // ex is null when the thrown object is not an Exception, so each part falls back to
            // fixed text and an HResult of 0.
            string errorMessage = $"FATAL: Unhandled exception caught (IsTerminating: {e.IsTerminating}): {ex?.Message ?? "Unknown exception"}, HResult: 0x{ex?.HResult ?? 0:X}, StackTrace: {ex?.StackTrace ?? "No stack trace available"}";

            Console.Error.WriteLine(errorMessage);
            try
            {
                // write to syslog first because we know that will work even if there are low level problems 
                LinuxFileLogger.WriteErrorToSyslog(errorMessage);
                // Switches to emergency logging (Debug level, all flags) so the fatal message also
                // reaches a log file.
                SetupLogging(true);
                // second write to log file using linux file logger
                Log.WriteError(errorMessage);
            }
            catch
            {
                // If the file logging attempt throws, the message is written to syslog again.
                LinuxFileLogger.WriteErrorToSyslog(errorMessage);
            }

            // On a terminating exception this does the same cleanup as Main's finally block, then
            // exits with code 1.
            if (e.IsTerminating)
            {
                ClearSharedPort();
                ShutdownLogging();
                Environment.Exit(1);
            }
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            string errorMessage = $"Unobserved task exception caught: {e.Exception.Message}, HResult: 0x{e.Exception.HResult:X}, StackTrace: {e.Exception.StackTrace}";
            Console.Error.WriteLine(errorMessage);
            try
            {
                // Uses the current logger without re-initializing it, unlike the unhandled
                // exception handler.
                Log.WriteError(errorMessage);
            }
            catch
            {
                // write to syslog because we know that will work
                LinuxFileLogger.WriteErrorToSyslog(errorMessage);
            }
            // Marks the exception as observed, so the runtime's escalation policy for unobserved
            // task exceptions does not apply.
            e.SetObserved();
        }
    }
}
