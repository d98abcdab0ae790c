/*
 * Checks that a fresh program shows the sign-in, guest and locale buttons, and that signing in
 * lists the Office Building, Chair and Showroom assets and shows the local user in the identity
 * label.
 */
namespace Tests.Program;

[Collection("Engine")]
public sealed class StartTests
{
    [Fact]
    public void ProgramStartsSignsInAndListsTheAssets()
    {
        using var session = new ProgramSession();

        var start = session.Run("show");
        Assert.Contains("#LoginButton", start);
        Assert.Contains("#GuestButton", start);
        Assert.Contains("#LocaleButton", start);

        // Sign-in loads the asset list asynchronously, so the test waits two seconds before
        // reading it.
        var assets = session.Run("click LoginButton", "wait 2", "show Asset");
        Assert.Contains("text=\"Office Building\"", assets);
        Assert.Contains("text=\"Chair\"", assets);
        Assert.Contains("text=\"Showroom\"", assets);
        Assert.Contains("Local User (local.user@example.com)", session.Run("show IdentityStatusLabel"));
    }
}
