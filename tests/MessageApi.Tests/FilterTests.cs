/*
 * Runs the two number filters directly, without the service. A valid card number is masked except
 * its last four digits and the sender is told through OnDispatch. A valid routing number is masked
 * completely. Filtered reports whether a call on that instance masked anything.
 */
using System.Collections.Generic;
using Xunit;
using Zalneza.TextmaxxPro.Api;

namespace MessageApi.Tests
{
    public class FilterTests
    {
        [Fact]
        public void CardNumberFilterMasksAValidCardAndTellsTheSender()
        {
            CardNumberFilter filter = new CardNumberFilter();
            List<string> told = new List<string>();
            // The handler only records the notice and returns true. Exactly one notice is expected
            // for the one valid card.
            filter.OnDispatch += (cell, message, did) => { told.Add(message); return true; };
            // 4111111111111111 passes the Luhn check; 1234567890123 does not.
            string result = filter.Filter("pay with 4111111111111111 ref 1234567890123", "5551230000", true);
            // Sixteen digits become twelve asterisks plus the last four, "1111". The Luhn-failing
            // thirteen-digit number is left as it is.
            Assert.Equal("pay with ************1111 ref 1234567890123", result);
            Assert.True(filter.Filtered());
            Assert.Single(told);
            Assert.Contains("card number", told[0]);
            // A fresh instance is used because Filtered reflects what that instance has masked.
            // This text holds no Luhn-valid number, so it comes back unchanged.
            CardNumberFilter outbound = new CardNumberFilter();
            Assert.Equal("no card 1234567890123 here", outbound.Filter("no card 1234567890123 here", "5551230000", false));
            Assert.False(outbound.Filtered());
        }

        [Fact]
        public void RoutingNumberFilterMasksAValidRoutingNumberOnly()
        {
            RoutingNumberFilter filter = new RoutingNumberFilter();
            // 011000015 passes the ABA check; 123456789 does not.
            string result = filter.Filter("route 011000015 acct 123456789", "5551230000", false);
            // All nine digits of the valid routing number become asterisks. The number that fails
            // the check stays.
            Assert.Equal("route ********* acct 123456789", result);
            Assert.True(filter.Filtered());
            RoutingNumberFilter other = new RoutingNumberFilter();
            Assert.Equal("acct 123456789", other.Filter("acct 123456789", "5551230000", false));
            Assert.False(other.Filtered());
        }
    }
}
