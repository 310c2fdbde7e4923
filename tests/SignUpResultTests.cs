/*
 * Checks SignUpResult's factory methods: the duplicate message text, that the reminder message
 * contains the address it was given, and that the success result reports IsOK while the
 * not-permitted result does not.
 */
using E_Forms.Classes;
using Xunit;

namespace Tests
{
    /// <summary>The sign-up outcome messages, read from the product's string resources.</summary>
    public class SignUpResultTests
    {
        [Fact]
        public void StatusMessagesComeFromTheResourcesWithTheirParameters()
        {
            Assert.Equal("An account with this email address already exists.", SignUpResult.CreateDuplicated().ToStatusString());
            Assert.Contains("ann@example.com", SignUpResult.CreateReminderSent("ann@example.com").ToStatusString());
            Assert.True(SignUpResult.CreateSuccess().IsOK());
            Assert.False(SignUpResult.CreateNotPermitted().IsOK());
        }
    }
}
