/*
 * The platform as the host creates it: construction, and the setup errors of an apply.
 */
using System;
using System.IO;
using SOLNOTEC.SDK.Plug_in;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class PlatformTests
    {
        [Fact]
        public void constructedThroughTheHostWithoutAnException()
        {
            // CrestronConsole.PrintLine writes to Console, so capturing Console.Out shows whether
            // construction and Dispose print anything. The finally block restores the real output
            // even if the constructor throws.
            var console = new StringWriter();
            var was = Console.Out;
            Console.SetOut(console);
            try
            {
                new Host().platform.Dispose();
            }
            finally
            {
                Console.SetOut(was);
            }
            Assert.Equal(string.Empty, console.ToString());
        }

        [Fact]
        public void emptyLoginIsReportedAsTheLoginError()
        {
            var host = new Host();
            // A free port gives an address that parses but has nothing answering behind it.
            host.args.Configuration.Values["addresses"] = "127.0.0.1:" + Host.freePort();
            host.args.Configuration.Values["login"] = " ";
            // A login of a single space counts as empty, and the same Verify.loginError is set on
            // both the login and the password fields.
            host.args.Configuration.Apply();
            Assert.Equal(Verify.loginError, host.args.Configuration.Errors["login"]);
            Assert.Equal(Verify.loginError, host.args.Configuration.Errors["password"]);
        }

        [Fact]
        public void emptyAddressesAndPollingOutOfRangeAreSetupErrors()
        {
            var host = new Host();
            host.args.Configuration.Values["login"] = "admin";
            host.args.Configuration.Values["pollingSeconds"] = "10";
            // In the first apply, addresses is missing and 10 is below the 30 to 3600 range, so
            // both fields get errors.
            host.args.Configuration.Apply();
            Assert.True(host.args.Configuration.Errors.ContainsKey("addresses"));
            Assert.Contains("30 to 3600", host.args.Configuration.Errors["pollingSeconds"]);
            host.args.Configuration.Values["addresses"] = "127.0.0.1:" + Host.freePort();
            host.args.Configuration.Values["pollingSeconds"] = "3600";
            // The second apply, with an address and 3600 (the upper bound), leaves neither key in
            // Errors. This shows that an apply clears its earlier errors and that 3600 itself is
            // accepted.
            host.args.Configuration.Apply();
            Assert.False(host.args.Configuration.Errors.ContainsKey("addresses") || host.args.Configuration.Errors.ContainsKey("pollingSeconds"));
        }
    }
}
