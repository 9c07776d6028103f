/*
 * Feedback in one console database: after the portal's "My feedback" list has been read (the app
 * feedback tracker's table), feedback sent from the console's dialog is saved and listed on
 * /admin/feedback.
 */
using BradeTro.Web.Services.AppEvents;
using BradeTro.Web.Services.Feedback;
using Microsoft.Extensions.DependencyInjection;

namespace BradeTro.Web.Tests;

public sealed class FeedbackTests : IClassFixture<ConsoleFactory>
{
    private readonly ConsoleFactory _factory;

    public FeedbackTests(ConsoleFactory factory) => _factory = factory;

    [Fact]
    public async Task Console_feedback_is_saved_and_listed_beside_the_portal_feedback_tracker()
    {
        await _factory.Services.GetRequiredService<IFeedbackSubmissionStore>().ListBySubmitterAsync("someone");
        var feedback = _factory.Services.GetRequiredService<IFeedbackService>();

        await feedback.SubmitAsync("Bug", "Bookmark icons missing", "details", "/settings/company-bookmarks", "admin");

        var listed = Assert.Single(await feedback.ListAsync());
        Assert.Equal("Bookmark icons missing", listed.Summary);
        Assert.Equal("admin", listed.UserName);
    }
}
