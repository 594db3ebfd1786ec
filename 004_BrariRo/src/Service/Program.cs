/*
 * Entry point of a Windows-only service process that chooses its run mode from the command-line
 * arguments. It can install or uninstall the service and exit, run under the service control
 * manager, or run interactively in a console. A stored license is evaluated once and passed to
 * either the service host or the interactive path. Interactive mode starts a gRPC web app, waits
 * until Ctrl+C cancels it, and then disposes the app and the shared static resources in a fixed
 * order.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using BrariRo.Grpc;
using Microsoft.AspNetCore.Builder;
using Failsafe.Licensing.Verify;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Transport.NamedPipes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BrariRo.Service
{
    internal static partial class Program
    {
        /// <summary>
        /// Static state shared across the partial class. The HTTP client and SnapshotGate are
        /// disposed in the finally block of RunInteractiveAsync, so nothing may use them after
        /// shutdown.
        /// </summary>
        private static readonly HttpClient TelemetryHttpClient = new();
        private static readonly ConcurrentDictionary<int, CancellationTokenSource> ActiveConnectionTrackers = new();
        private static readonly ConnectionHistoryBuffer ConnectionBuffer = new();
        private static readonly AlertEventBuffer AlertBuffer = new();
        /// <summary>
        /// Allows at most two holders at once, since both the initial and the maximum count are 2.
        /// </summary>
        private static readonly SemaphoreSlim SnapshotGate = new(2, 2);
        private static readonly object MaintenanceSync = new();
        private static DateTime LastMaintenanceUtc = DateTime.UtcNow;

        private static async Task Main(string[] args)
        {
            var options = ServiceOptions.Parse(args);
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("This daemon must run on Windows.");
            }

            // Install and uninstall return before the license is evaluated, so they run whatever
            // the license state.
            if (options.Mode == ExecutionMode.Install)
            {
                ServiceInstaller.Install(options.ExecutablePath);
                Console.WriteLine($"Installed service {ServiceInstaller.ServiceName}");
                return;
            }

            if (options.Mode == ExecutionMode.Uninstall)
            {
                ServiceInstaller.Uninstall();
                Console.WriteLine($"Uninstalled service {ServiceInstaller.ServiceName}");
                return;
            }

            LicenseResult licenseResult = ServiceEntitlements.EvaluateStoredLicense();
            if (options.Mode == ExecutionMode.Service)
            {
                ServiceBase.Run(new ServiceDaemonHost(licenseResult));
                return;
            }

            await RunInteractiveAsync(licenseResult);
        }

        private static async Task RunInteractiveAsync(LicenseResult licenseResult)
        {
            NativeConsole.AllocIfAbsent();
            AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
            {
                TryWriteStartupLog($"Unhandled exception: {eventArgs.ExceptionObject}");
            };
            TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
            {
                TryWriteStartupLog($"Unobserved task exception: {eventArgs.Exception}");
                // Marking the exception observed stops it from being escalated once it has been
                // logged.
                eventArgs.SetObserved();
            };
            using CancellationTokenSource cts = new();
            Console.CancelKeyPress += (sender, eventArgs) =>
            {
                TryWriteStartupLog($"Cancel key pressed: {eventArgs.SpecialKey}");
                // Setting Cancel keeps the process alive, so the token can stop the app and the
                // finally block below still runs its cleanup.
                eventArgs.Cancel = true;
                cts.Cancel();
            };

            Task bridgeTask;
            WebApplication app;
            Stream serviceLogWriter;

            try
            {
                serviceLogWriter = PrepareServiceLogFile();
                WardenServiceAdapter licensedAdapter = new(licenseResult);
                // The validation task is discarded, so startup goes on without waiting for it to
                // finish.
                _ = licensedAdapter.ValidateAsync(TimeSpan.FromSeconds(10));
                app = CreateGrpcApp(licensedAdapter);
                Task adminTask = app.RunAsync(cts.Token);
                bridgeTask = Task.WhenAll(adminTask);

                Console.WriteLine("BrariRo.Service (BrariRo) running v3.0. Press Ctrl+C to stop.");
            }
            catch (Exception exception)
            {
                // The rethrow below ends the method, so the code after this block runs only when
                // all three locals are assigned.
                var logPath = TryWriteStartupLog(exception);
                NativeConsole.ShowFatalError("Atomic Service startup failed.", exception, logPath);
                throw;
            }

            try
            {
                // A Ctrl+C cancellation surfaces as OperationCanceledException and is treated as a
                // normal stop.
                await bridgeTask;
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The web app is disposed before the shared static resources below it are
                // released.
                await app.DisposeAsync();
                CleanupOnShutdown();
                serviceLogWriter.Dispose();
                SnapshotGate.Dispose();
                TelemetryHttpClient.Dispose();
            }
        }
    }
}
