using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Galvoto;
using Xunit;

namespace Galvoto.Tests
{
	/// <summary>The fiscal page that the processor builds from an order, as the device prints it, and the sums under it.</summary>
	public class FiscalPageTests
	{
		/// <summary>
		/// For close 1: soup 2 x 4.50 = 9.00 less 10% gives 8.10 at VAT 20%, tax 8.10 x 20 / 120 =
		/// 1.35; tea 2.00 at 10% gives 2.00 x 10 / 110 = 0.18; paid 8.10 + 2.00 = 10.10. Order 2's
		/// 24.30 gives 4.05, and its refund prints the same sums negated.
		/// </summary>
		[Theory]
		[InlineData(new[] { "close 1" }, new[] { "Soup of the day  2.000 = 9.00  (article 101, tax 80)", "discount -10% = -0.90", "Tea  1.000 = 2.00  (article 201, tax 40)",
			"tax 1 VAT 20% 20.000%: 1.35 of 8.10", "tax 2 VAT 10% 10.000%: 0.18 of 2.00", "paid Cash 10.10" })]
		[InlineData(new[] { "close 2" }, new[] { "Red wine  1.000 = 6.00  (article 301, tax 80)", "increase +5% = 0.30", "tax 1 VAT 20% 20.000%: 4.05 of 24.30", "paid Card 24.30" })]
		[InlineData(new[] { "pay 4 Cash 1", "pay 4 Room charge", "102", "1", "close 4" }, new[] { "1.000 = 1.00  (article 1, tax 00)", "tax 2 VAT 10% 10.000%: 0.09 of 1.00", "paid Cash 1.00" })]
		[InlineData(new[] { "close 2", "refund 2" }, new[] { "Steak  -1.000 = -18.00", "increase +5% = -0.30", "tax 1 VAT 20% 20.000%: -4.05 of -24.30", "paid Card -24.30" })]
		public void TheFiscalPageCarriesSalesDiscountsTaxesAndPayments(string[] commands, string[] printed)
		{
			using (var run = new HostRun())
			{
				run.Run(commands);

				Assert.All(printed, line => Assert.Contains(line, run.DeviceOutput));
				// Expected lines can appear even when the device rejected a later command, so its
				// error marker is checked as well.
				Assert.DoesNotContain(">> error", run.DeviceOutput);
			}
		}

		[Fact]
		public void AChequeDiscountFollowsTheSalesWithItsOwnSubtotal()
		{
			using (var run = new HostRun())
			{
				run.CreateFront();
				run.Start();
				var order = run.Front.Data.Orders[0];
				var task = new ChequeTask
				{
					OrderId = order.Id, OrderNumber = 1, PrintVat = true, CashPayment = 20m, ResultSum = 9.09m, DiscountSum = 1.01m, DiscountPercent = 10m,
					Sales = order.Items.Select(item => new ChequeSale { Name = item.Name, Code = item.Code, Section = item.Section, Price = item.Price, Amount = item.Amount,
						Sum = item.Sum, Vat = item.Vat, IsTaxable = true, DiscountSum = item.DiscountSum, Discount = item.Discount }).ToList()
				};

				run.Front.ChequeTaskProcessors[0].BeforeDoChequeAction(task, run.Front.Data.CashRegister, new CashRegisterChequeExtensions(), null);
				run.Front.Stop();

				// Lines are split and trimmed so the three around the 1.01 cheque discount can be
				// matched exactly: a subtotal before it and another after it.
				var lines = run.DeviceOutput.Replace("\r", "").Split('\n').Select(line => line.Trim()).ToList();
				var discount = lines.IndexOf("discount -10% = -1.01  (tax C0)");
				Assert.Equal(new[] { "subtotal", "discount -10% = -1.01  (tax C0)", "subtotal" }, lines.GetRange(discount - 1, 3));
				Assert.Contains("paid Cash 9.09", lines);
			}
		}

		[Fact]
		public void SumsAreSpreadEvenlyAndRoundedToTheMinimumDenomination()
		{
			// 10 over weights 1, 1, 1 is 3.333 each; three times 3.33 would total 9.99, so one
			// part takes the extra cent (the middle one here) to keep the total at 10. Weights 1
			// and 3 split 10 into quarters, and zero weights give zeros.
			Assert.Equal(new[] { 3.33m, 3.34m, 3.33m }, GalvotoMathUtils.DistributeUniformlyRound2(new[] { 1m, 1m, 1m }, 10m));
			Assert.Equal(new[] { 2.5m, 7.5m }, GalvotoMathUtils.DistributeUniformlyRound2(new[] { 1m, 3m }, 10m));
			Assert.Equal(new[] { 0m, 0m }, GalvotoMathUtils.DistributeUniformlyRound2(new[] { 0m, 0m }, 10m));

			// With step 0.05, 10.124 goes down to 10.10 and 10.13 up to 10.15; the midpoint 10.125
			// goes away from zero, -10.15 for the negative, unless midpointRoundingTowardsZero is
			// set, which gives 10.10.
			Assert.Equal(10.10m, 10.124m.MoneyRound(2, 0.05m));
			Assert.Equal(10.15m, 10.13m.MoneyRound(2, 0.05m));
			Assert.Equal(-10.15m, (-10.125m).MoneyRound(2, 0.05m));
			Assert.Equal(10.10m, 10.125m.MoneyRound(2, 0.05m, midpointRoundingTowardsZero: true));
		}
	}
}
