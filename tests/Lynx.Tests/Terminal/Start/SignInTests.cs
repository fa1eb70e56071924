using System.Globalization;
using TickTerminalBench;
using Xunit;
using static Lynx.Tests.Terminal.TerminalPlayer;

namespace Lynx.Tests.Terminal;

/// <summary>Sign-in by emailed code on the terminal's login screen, against the account stand-in; codes read from its log.</summary>
[Collection("Terminal player")]
public sealed class SignInTests
{
    public SignInTests() => TerminalPlayer.Restart();

    internal static bool Shows(string text) => TerminalPlayer.Drawn.Any(line => Text(line) == text);

    /// <summary>Runs frames until the screen shows the text; the server answers in real time.</summary>
    internal static void Until(string text)
    {
        for (int i = 0; i < 500 && !Shows(text); i++) { Thread.Sleep(10); TerminalPlayer.Frames(2); }
        Assert.True(Shows(text), text);
    }

    internal static string LoggedCode(string email) => File.ReadLines(Path.Combine(Path.GetTempPath(), "lynx-player-backend.log"))
        .Last(line => line.Contains(" code " + email + " ")).Split(' ')[^1];

    internal static void Click(string text)
    {
        float[] r = Box(TerminalPlayer.Drawn.First(l => Text(l) == text));
        TerminalPlayer.Input(string.Create(CultureInfo.InvariantCulture, $"click {r[0] + r[2] / 2} {r[1] + r[3] / 2}"), "wait 3");
    }

    /// <summary>Replaces the text of the field on the row labelled so (the first field without a label), then presses Return if asked.</summary>
    internal static void Type(string label, string text, bool enter = true)
    {
        float y = label == null ? 0f : Box(TerminalPlayer.Drawn.Last(l => Text(l) == label))[1];
        string line = TerminalPlayer.Drawn.First(l => l.StartsWith("TextField") && (label == null || Math.Abs(Box(l)[1] - y) < 2f));
        float[] r = Box(line);
        TerminalPlayer.Input(string.Create(CultureInfo.InvariantCulture, $"click {r[0] + r[2] / 2} {r[1] + r[3] / 2}"));
        TerminalPlayer.Input(Enumerable.Repeat("key Backspace", Text(line).Length).Concat(text.Length > 0 ? ["type " + text] : []).Concat(enter ? ["key Return"] : []).Append("wait 3").ToArray());
    }

    [Fact]
    public void Emailed_code_signs_in_and_the_refused_licence_keeps_the_workspace_closed()
    {
        var client = TerminalPlayer.Find<LicenseClient>();
        TerminalPlayer.Run(() => client.AuthToken = "");
        TerminalPlayer.CloseLicence();
        TerminalPlayer.Frames(3);
        try
        {
            Assert.True(Shows("Welcome to Lynx"));

            // Continue stays off for an empty email, so Return sends nothing.
            Type(null, "");
            Assert.False(Shows("CODE SENT / EMAIL"));
            string email = "t" + Guid.NewGuid().ToString("N")[..8] + "@example.com";
            Type(null, email);
            Until("CODE SENT / EMAIL");
            Assert.True(Shows("Check your email"));

            Type(null, "000000");
            Until("Unable to sign in. Check your code or request a new one.");
            Assert.False(TerminalPlayer.Run(() => client.HasAuthSession));

            Type(null, LoggedCode(email));
            // The licence the validation read is refused (unpaid): the sign-in screen stays, with the reason.
            Until("Signed in · License is not active (UNPAID).");
            Assert.True(Shows("Welcome to Lynx"));
            Assert.Equal((true, true, "UNPAID", "License is not active (UNPAID).", email),
                TerminalPlayer.Run(() => (client.AccountAuthenticated, client.IsValidated, client.Status, client.LastReason, client.AuthEmail)));
            Assert.False(TerminalPlayer.Run(() => client.CanOpenWorkspace));
        }
        finally { TerminalPlayer.Run(() => client.AuthToken = ""); TerminalPlayer.CloseLicence(); TerminalPlayer.Frames(2); }
    }
}
