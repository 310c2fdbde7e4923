/*
 * Creates a signal for a random process id through SignalServices, commits, then lists it. The
 * name comes back trimmed and the next available id is one past the signal's id. A second name
 * that differs only in case is refused with NAME_ALREADY_EXISTS.
 */
using System;
using System.Linq;
using E_Forms.WebApi.Version1.QueryServices;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.SharedServices.QueryServices;
using Xunit;

namespace Tests
{
    /// <summary>The signals of a process through SignalServices (001) over the stand-in database: listing, and a taken name refused.</summary>
    public class SignalServicesTests
    {
        [Fact]
        public void ListsTheProcessSignalsAndRefusesATakenName()
        {
            var app = new TestAppContext();
            // A random process id keeps the listing apart from signals stored under other ids, so
            // Single finds just this one.
            int pid = new Random().Next(1000000, int.MaxValue);
            var services = new SignalServices(new WebApiContext(app));
            services.CreateOrUpdateSignal(pid, 1, " Approved ");
            app.Commit();

            var listed = services.Get(pid);
            var signal = listed.SignalDCList.Single();
            Assert.Equal("Approved", signal.Name);
            Assert.Equal(pid, signal.ProcessId);
            Assert.Equal(1, signal.SignalId);
            Assert.Equal(signal.SignalId + 1, listed.NextAvailableId);
            // The name check ignores case, so "APPROVED" collides with the stored "Approved" even
            // under a different signal id.
            var taken = Assert.Throws<LFFormsException>(() => services.CreateOrUpdateSignal(pid, 2, "APPROVED"));
            Assert.Equal(FormsErrorCode.NAME_ALREADY_EXISTS, taken.GetErrorCode());
        }
    }
}
