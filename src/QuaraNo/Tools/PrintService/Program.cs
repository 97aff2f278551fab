/*
 * Builds and runs a generic host as a systemd service that logs through Serilog and runs five
 * background listener workers sharing singleton services. Main builds the host from
 * CreateHostBuilder, which wires logging before service registration, and Run blocks until the
 * host stops.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using QuaraNo.Cms.Cups.PrintService.Common;
using QuaraNo.Common.Lpr;
using QuaraNo.Common.MessageBroker;
using QuaraNo.Services.Cups.PrintService.Workers;
using QuaraNo.Services.SseConnection.Common;
using QuaraNo.Services.SseConnection.Workers;

namespace QuaraNo.Tools.PrintService
{
	internal class Program
	{
		static void Main(string[] args)
		{
			CreateHostBuilder(args).Build().Run();
		}

		public static IHostBuilder CreateHostBuilder(string[] args)
		{
			return Host.CreateDefaultBuilder(args)
					.UseSystemd()
					.ConfigureLogging((context, builder) => ConfigureLogging(context, builder))
					.ConfigureServices((hostContext, services) => ConfigureServices(hostContext, services));
		}

		public static void ConfigureLogging(HostBuilderContext context, ILoggingBuilder builder)
		{
			var configuration = context.Configuration;

			// Clearing providers first makes Serilog the only logging provider, with its settings
			// read from the host configuration.
			builder.ClearProviders()
				.AddSerilog(new LoggerConfiguration()
									.ReadFrom.Configuration(configuration)
									.CreateLogger());
		}

		public static void ConfigureServices(HostBuilderContext hostContext, IServiceCollection services)
		{
			services
				.AddSingleton<IMessageBrokerRegisterPersistentStorage>(s => null)
				.AddSingleton<IMessageBroker, MessageBroker>()
				.AddSingleton<ClientIdentification>()
				.AddSingleton<SseSettings>()
				.AddSingleton<ServiceSettings>()
				.AddSingleton<CupsPrinterToDirectoryService>()
				.AddSingleton<CupsPrinterService>()
				.AddSingleton(s => (s.GetService<ServiceSettings>()?.PrintToFolder == true) ? s.GetService<CupsPrinterToDirectoryService>() : s.GetService<CupsPrinterService>() as ICupsPrinterService)
				.AddHostedService<PingMessageListenerWorker>()
				.AddHostedService<CapabilitiesMessageListenerWorker>()
				.AddHostedService<PrintJobMessageListenerWorker>()
				.AddHostedService<ServiceRestartListenerWorker>()
				.AddHostedService<SseListenerWorker>();
		}
	}
}
