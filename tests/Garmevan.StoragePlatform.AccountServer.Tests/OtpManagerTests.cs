/*
 * Drives an OtpManager against the test database, wired through a small dependency-injection
 * container the same way the server registers it. A notifier in the container records the passcode
 * instead of delivering it. Each test sends a passcode and then waits on the notifier's event,
 * because CreateAndSendOtp may return before the notifier has run. Only after that wait does it
 * verify using the captured value. The first test walks one transaction from send through
 * verification to consumption. The second checks that a negative lifetime and a run of wrong
 * guesses both block the right passcode.
 */
using System;
using System.Threading;

using Garmevan.StoragePlatform.AccountServer.DataAccess;
using Garmevan.StoragePlatform.AccountServer.DataAccess.Enums;
using Garmevan.StoragePlatform.AccountServer.Interfaces;
using Garmevan.StoragePlatform.AccountServer.Models;
using Garmevan.StoragePlatform.AccountServer.OtpServer;

using Microsoft.Extensions.DependencyInjection;

using Xunit;

namespace Garmevan.StoragePlatform.AccountServer.Tests
{
    /// <summary>
    /// One-time passcodes as the signup and password reset use them, stored in the database: the passcode that was
    /// sent verifies once, then allows one step; wrong, repeated, used and expired passcodes are refused.
    /// </summary>
    public class OtpManagerTests : DatabaseTestBase
    {
        /// <summary>Catches the passcode the manager sends.</summary>
        private sealed class CapturingNotifier : IOtpNotifier
        {
            /// <summary>
            /// Last passcode handed to SendOtpAsync; it is overwritten on every send, so a test
            /// reads it only after Sent has been signalled.
            /// </summary>
            public string Otp;
            /// <summary>
            /// Set by each send and never reset inside the class; a test that sends twice must
            /// Reset it in between, or the second Wait returns at once while Otp still holds the
            /// first passcode.
            /// </summary>
            public readonly ManualResetEventSlim Sent = new ManualResetEventSlim();

            /// <summary>
            /// Keeps the passcode and signals; delivery type, address, purpose and lifetime are
            /// ignored, so expiry can only be observed through VerifyOtp.
            /// </summary>
            public System.Threading.Tasks.Task SendOtpAsync(NotificationType deliveryType, string recipientAddress, string otp, OtpPurpose purpose, int ttlSeconds)
            {
                Otp = otp;
                Sent.Set();
                return System.Threading.Tasks.Task.CompletedTask;
            }

            /// <summary>
            /// Password-change notices are accepted and dropped.
            /// </summary>
            public System.Threading.Tasks.Task SendPasswordChangedAsync(NotificationType deliveryType, string recipientAddress, string userName) => System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// The container is returned with the manager so the caller disposes it, which also ends
        /// the scoped context the manager's data access was resolved with.
        /// </summary>
        private static (IOtpManager manager, CapturingNotifier notifier, ServiceProvider container) Create()
        {
            var notifier = new CapturingNotifier();
            var services = new ServiceCollection();
            services.AddScoped<StoragePlatformEntities>();
            // Registered as an instance, so the object the test holds is the same one the manager
            // calls.
            services.AddSingleton<IOtpNotifier>(notifier);
            services.AddScoped<Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces.IOneTimePasswordDataAccess, OneTimePasswordDataAccess>();
            services.AddSingleton<IASConcurrentHelper, ASConcurrentHelper>();
            // As AddAccountServerServices registers it.
            services.AddScoped<IOtpManager>(s => new OtpManager(TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(5), s.GetRequiredService<Garmevan.StoragePlatform.AccountServer.DataAccess.Interfaces.IOneTimePasswordDataAccess>(), s.GetRequiredService<IASConcurrentHelper>()));
            var container = services.BuildServiceProvider();
            return (container.CreateScope().ServiceProvider.GetRequiredService<IOtpManager>(), notifier, container);
        }

        [Fact]
        public void ASentPasscodeVerifiesOnceAndAllowsOneStep()
        {
            FirstStart();
            var (manager, notifier, container) = Create();
            using (container)
            {
                var tx = Guid.NewGuid().ToString("N");
                // The lifetime of 900 seconds keeps the passcode live through every check below.
                // The code is sent for SendResetPasswordToken yet verifies under ResetPassword, so
                // the test relies on the manager accepting that purpose for this send.
                manager.CreateAndSendOtp(tx, OtpPurpose.SendResetPasswordToken, NotificationType.Email, "42", DeliveryContactType.Email, "user@example.org", 900, null);
                // A false result after ten seconds means no passcode was sent, and the checks
                // below would run with a null Otp.
                Assert.True(notifier.Sent.Wait(TimeSpan.FromSeconds(10)));

                Assert.Null(manager.GetVerifiedOtpInfo(tx, OtpPurpose.ResetPassword));
                // Right code, wrong purpose: refused, and it does not spend the transaction, since
                // the right purpose still verifies two lines later.
                Assert.False(manager.VerifyOtp(tx, notifier.Otp, OtpPurpose.Signup));
                // Picks a value that surely differs from the real code: 000000, or 000001 when the
                // code happens to be 000000.
                Assert.False(manager.VerifyOtp(tx, notifier.Otp == "000000" ? "000001" : "000000", OtpPurpose.ResetPassword));
                Assert.True(manager.VerifyOtp(tx, notifier.Otp, OtpPurpose.ResetPassword));
                // The same code a second time is refused; one verification per transaction.
                Assert.False(manager.VerifyOtp(tx, notifier.Otp, OtpPurpose.ResetPassword));

                // The verified record carries the delivery contact given to CreateAndSendOtp, here
                // "42", not the recipient address.
                var info = manager.GetVerifiedOtpInfo(tx, OtpPurpose.ResetPassword);
                Assert.Equal("42", info.DeliveryContact);
                // Consuming spends the one step the verification allowed, after which the verified
                // info is gone.
                manager.ConsumeVerifiedOtp(tx, OtpPurpose.ResetPassword);
                Assert.Null(manager.GetVerifiedOtpInfo(tx, OtpPurpose.ResetPassword));
            }
        }

        [Fact]
        public void ExpiredAndGuessedPasscodesAreRefused()
        {
            FirstStart();
            var (manager, notifier, container) = Create();
            using (container)
            {
                var expired = Guid.NewGuid().ToString("N");
                // A lifetime of -1 seconds makes the passcode expired from the moment it is
                // stored, so even the correct code is refused.
                manager.CreateAndSendOtp(expired, OtpPurpose.Signup, NotificationType.Email, "a@example.org", DeliveryContactType.Email, "a@example.org", -1, null);
                Assert.True(notifier.Sent.Wait(TimeSpan.FromSeconds(10)));
                Assert.False(manager.VerifyOtp(expired, notifier.Otp, OtpPurpose.Signup));

                // The event still holds the first send's signal; without this reset the next Wait
                // would pass before the second passcode arrives.
                notifier.Sent.Reset();
                var guessed = Guid.NewGuid().ToString("N");
                manager.CreateAndSendOtp(guessed, OtpPurpose.Signup, NotificationType.Email, "b@example.org", DeliveryContactType.Email, "b@example.org", 900, null);
                Assert.True(notifier.Sent.Wait(TimeSpan.FromSeconds(10)));
                var wrong = notifier.Otp == "000000" ? "000001" : "000000";
                // Each wrong try counts against the transaction; the loop spends exactly
                // MaxAttempts of them.
                for (var i = 0; i < OtpManager.MaxAttempts; i++)
                {
                    Assert.False(manager.VerifyOtp(guessed, wrong, OtpPurpose.Signup));
                }
                // With the attempts spent, the right code is refused as well, so the limit locks
                // the transaction and does not only turn away wrong values.
                Assert.False(manager.VerifyOtp(guessed, notifier.Otp, OtpPurpose.Signup));
            }
        }
    }
}
