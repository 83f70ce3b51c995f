/*
 * Loads the plugin's settings, creates a GalvotoProcessor and registers it with the host as a
 * cheque task processor and as a read-only-sum payment system, then adds print-cheque-copy buttons
 * to the closed-orders and products-return screens. The disposable handles returned by the cheque
 * processor and button registrations are kept in a list, and Dispose releases them along with the
 * processor. If a registration throws, the constructor disposes what exists so far and rethrows.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Galvoto.Resources;

namespace Brarovo.Front.Api.Galvoto
{
	[PluginLicenseModuleId(21031508)]
	public sealed class GalvotoPlugin : IFrontPlugin
	{
		private static readonly ILog Log = PluginContext.Log;

		private GalvotoProcessor processor;
		/// <summary>
		/// Holds registration handles in the order they were added, so Dispose releases them in
		/// that same order.
		/// </summary>
		private readonly List<IDisposable> subscriptions = new List<IDisposable>();

		public GalvotoPlugin()
		{
			// Если конфигурация запускается впервые, то будет создан файл с настройками по-умолчанию
			// в случае ошибки в файле настроек будет выброшено исключение
			try
			{
				var config = GalvotoConfig.Instance;
				Log.InfoFormat("Loading plugin with params: Host={0}, Port={1}, SalesOutletId={2}, LineWidth={3}, AlwaysPrintNfCheck={4}",
					config.Host, config.Port, config.SalesOutletId, config.LineWidth, config.AlwaysPrintNfCheck);
			}
			catch (OperationCanceledException)
			{
				Log.Info("Creation of the default configuration cancelled by user");
				// Returning here leaves processor null and nothing registered, so the plugin stays
				// inactive and Dispose has nothing to release.
				return;
			}

			var operations = PluginContext.Operations;
			var notifications = PluginContext.Notifications;

			try
			{
				processor = new GalvotoProcessor(operations, notifications);
			}
			catch (Exception e)
			{
				Log.Error($"Galvoto Processor not started: {e.Message}");
				throw;
			}

			try
			{
				subscriptions.Add(operations.RegisterChequeTaskProcessor(processor));
				Log.Info("Galvoto ChequeTaskProcessor registered");
			}
			catch (Exception e)
			{
				Log.Error($"Galvoto ChequeTaskProcessor not registered: {e.Message}");
				// Releases the processor before rethrowing, since no registration succeeded.
				Dispose();
				throw;
			}

			try
			{
				// регистрация типа оплаты
				operations.RegisterPaymentSystem(processor, isReadonlySum: true);
				Log.Info("Galvoto Payment type registered");
			}
			catch (PaymentSystemRegistrationException e)
			{
				Log.Error($"Galvoto Payment system not registered: {e.Message}");
				// By this point the cheque task processor subscription exists, so Dispose releases
				// it along with the processor.
				Dispose();
				throw;
			}

			// регистрация кнопки печати копии чека на экране закрытых заказов
			var printChequeCopyOnClosedOrdersSubscription = PluginContext.Operations.AddButtonToClosedOrderScreen(
				GalvotoLocalResources.PrintChequeCopy,
				x => processor.PrintChequeCopy(x.Item2.Id, x.Item3, x.Item1)
			);
			subscriptions.Add(printChequeCopyOnClosedOrdersSubscription);

			// регистрация кнопки печати копии чека на экране возврата товаров
			var printChequeCopyOnProductsReturnScreenSubscription = PluginContext.Operations.AddButtonToProductsReturnScreen(
				GalvotoLocalResources.PrintChequeCopy,
				x => processor.PrintChequeCopy(x.Item2, x.Item3, x.Item1)
			);
			subscriptions.Add(printChequeCopyOnProductsReturnScreenSubscription);

			Log.Info("Galvoto plugin inited.");
		}

		public void Dispose()
		{
			foreach (var subscription in subscriptions)
				subscription?.Dispose();

			if (processor != null)
			{
				processor.Dispose();
				// Nulling the field makes a repeated Dispose call skip the processor.
				processor = null;
			}
		}
	}
}
