/*
 * Checks that the toast extensions on OperationService record each message's kind, text, default
 * title and timeout, which is 5 seconds unless one is passed.
 */
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using System;
using Xunit;

namespace Plugin.Sdk.Tests
{
    public class OperationServiceExtensionsTests
    {
        [Fact]
        public void ToastsGetTheDefaultTitleAndTimeout()
        {
            var front = new OperationService();

            front.AddNotificationMessage("note");
            front.AddErrorMessage("error");
            front.AddWarningMessage("warning", TimeSpan.FromSeconds(30));

            // The warning's explicit 30-second timeout replaces the default, while its title still
            // gets the default.
            Assert.Equal(new (string, string, string, TimeSpan?)[]
            {
                ("Notification", "note", "Plugin V8", TimeSpan.FromSeconds(5)),
                ("Error", "error", "Plugin V8", TimeSpan.FromSeconds(5)),
                ("Warning", "warning", "Plugin V8", TimeSpan.FromSeconds(30)),
            }, front.Messages);
        }
    }
}
