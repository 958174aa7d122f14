using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using IxlazaDaemon;
using MelleVo.Core.Services;
using MelleVo.Core.ViewModels;
using MelleVo.Tests.Support;
using MelleVo.UI.Views;
using MelleVo.UI.Views.Dialogs;
using Xunit;

namespace MelleVo.Tests.Chat;

/// <summary>
/// The AI Oracle chat as the user meets it: ChatWindow with its view model, the AI stand-in behind
/// the AIEndpoint setting, and the daemon stand-in for the Oracle burn.
/// </summary>
public class ChatWindowTests
{
    /// <summary>
    /// Resolved on each use, so it follows the HOME and XDG variables that TestEnvironment sets
    /// before any test runs.
    /// </summary>
    private static string HistoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelleVo", "chat_history.json");

    /// <summary>No chat history, and no Oracle prompt count, burn or decline (wallet_state.json).</summary>
    private static void StartOver()
    {
        if (File.Exists(HistoryPath)) File.Delete(HistoryPath); // its folder is made with the first save
        File.Delete(Path.Combine(CrossPlatformFileSystemService.Instance.GetWalletDataPath(), "wallet_state.json"));
    }

    /// <summary>
    /// Runs the queued UI jobs after Show so the DataContext and opening messages are in place
    /// before the test reads them; the cast expects the DataContext to be an AIChatViewModel.
    /// </summary>
    private static (ChatWindow Window, AIChatViewModel Chat) Open()
    {
        var window = new ChatWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, (AIChatViewModel)window.DataContext!);
    }

    /// <summary>Closes the chat with its ✕ command, as the user does.</summary>
    private static void Close(AIChatViewModel chat)
    {
        chat.CloseCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Polls for up to 15 seconds and runs dispatcher jobs between checks, because the test holds
    /// the UI thread and replies posted to it would otherwise never run.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "Timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    /// <summary>Types the text into the input box and presses Enter.</summary>
    private static void Ask(ChatWindow window, string text)
    {
        // Focus comes first so that the headless text input and the Enter key reach the input box
        // and not whichever control held focus.
        window.FindControl<TextBox>("InputTextBox")!.Focus();
        window.KeyTextInput(text);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// A question counts as answered only when the typing indicator is off and some non-user
    /// message quotes it in double quotes, e.g. a reply containing "Who tends it?" answers Who
    /// tends it?.
    /// </summary>
    private static bool Answered(AIChatViewModel chat, string question) =>
        !chat.IsTyping && chat.Messages.Any(m => !m.IsUser && m.Content.Contains($"\"{question}\""));

    /// <summary>
    /// Null while no burn dialog is in the visual tree; SingleOrDefault throws if two are shown at
    /// once.
    /// </summary>
    private static OracleBurnDialog? BurnDialogOf(Window window) =>
        window.GetVisualDescendants().OfType<OracleBurnDialog>().SingleOrDefault();

    private static OracleBurnDialog WaitForBurnDialog(Window window)
    {
        WaitFor(() => BurnDialogOf(window) != null);
        return BurnDialogOf(window)!;
    }

    private static void Click(Window window, Control target)
    {
        // The press goes to the window at the control's centre in window coordinates, so hit
        // testing hits whatever lies on top there, as a real click would.
        var centre = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Question_IsAnswered_InTheListAndTheHistoryFile_WithTheConversationSentAlong()
    {
        StartOver();
        using var oracle = StandInOracle.Start();
        var (window, chat) = Open();

        Ask(window, "What is the Funeral Pyre?");
        WaitFor(() => Answered(chat, "What is the Funeral Pyre?"));
        Ask(window, "Who tends it?");
        WaitFor(() => Answered(chat, "Who tends it?"));

        var answer = chat.Messages[^1];
        Assert.False(answer.IsUser);
        // The second reply names its place in the conversation, which shows that the first
        // exchange was sent along with it.
        Assert.Contains("question 2 of this conversation", answer.Content);
        Assert.Equal("", chat.InputText);
        // The history is a JSON list of AIChatMessage; its last entry matches the shown answer and
        // no loading placeholder is stored.
        var saved = JsonSerializer.Deserialize<List<AIChatMessage>>(File.ReadAllText(HistoryPath))!;
        Assert.Contains(saved, m => m.IsUser && m.Content == "What is the Funeral Pyre?");
        Assert.Equal(answer.Content, saved[^1].Content);
        Assert.DoesNotContain(saved, m => m.IsLoading);
        Close(chat);
    }

    [AvaloniaFact]
    public void Clear_EmptiesTheListAndDeletesTheHistoryFile()
    {
        StartOver();
        using var oracle = StandInOracle.Start();
        var (window, chat) = Open();
        Ask(window, "Remember this?");
        WaitFor(() => Answered(chat, "Remember this?"));
        Assert.True(File.Exists(HistoryPath));

        // Typing Clear. and sending it resets the list to the single welcome message and deletes
        // the history file.
        Ask(window, "Clear.");

        var welcome = Assert.Single(chat.Messages);
        Assert.StartsWith("Quantum CyberTiger online", welcome.Content);
        Assert.False(File.Exists(HistoryPath));
        Close(chat);
    }

    [AvaloniaFact]
    public void DictatedSentence_IsSentOnItsOwn_WhenAutoSendIsOn()
    {
        StartOver();
        using var oracle = StandInOracle.Start();
        var settings = SettingsService.Instance.Settings;
        // A process-wide setting, so the finally block turns it off again for later tests.
        settings.AutoSendTranscription = true;
        try
        {
            // Given before the window opens; with auto-send on, the sentence goes out with no
            // typing and no Enter.
            CrossPlatformSTTService.Instance.Hear("What does the tiger see?");
            var (_, chat) = Open();

            WaitFor(() => Answered(chat, "What does the tiger see?"));
            Assert.Contains(chat.Messages, m => m.Content.StartsWith("🎙️ Voice engine ready"));
            Assert.Contains(chat.Messages, m => m.IsUser && m.Content == "What does the tiger see?");
            Close(chat);
        }
        finally
        {
            settings.AutoSendTranscription = false;
        }
    }

    [AvaloniaFact]
    public async Task TenthPrompt_RaisesTheBurn_AndIsSentOnlyOnceTheBurnIsPaid()
    {
        StartOver();
        await TestWallets.StartFreshAsync();
        var wallet = await TestWallets.CreateAsync();
        using var daemon = StandInDaemon.Start((wallet.Address, 1m));
        using var oracle = StandInOracle.Start();
        var (window, chat) = Open();
        // Nine prompts pass unhindered; the tenth is the one that raises the burn.
        for (int i = 1; i <= 9; i++)
        {
            Ask(window, $"Question {i}?");
            WaitFor(() => Answered(chat, $"Question {i}?"));
        }

        Ask(window, "Question 10?");
        var burn = WaitForBurnDialog(window);
        Assert.True(chat.IsOracleBurnActive);
        // The held question stays in the input box and is not added to the messages until the burn
        // is paid.
        Assert.Equal("Question 10?", chat.InputText);
        Assert.DoesNotContain(chat.Messages, m => m.Content == "Question 10?");
        chat.ClearHistoryCommand.Execute(null); // its button is still reached with Tab behind the burn
        Dispatcher.UIThread.RunJobs();
        var clear = window.GetVisualDescendants().OfType<ClearHistoryDialog>().Single();
        // Cancelling the clear dialog must leave the burn dialog open so its button can be clicked
        // next.
        Click(window, clear.FindControl<Button>("CancelButton")!);

        Click(window, burn.FindControl<Button>("BurnButton")!);
        WaitFor(() => BurnDialogOf(window) == null);
        Assert.False(chat.IsOracleBurnActive);
        Assert.Equal(0.9m, daemon.Ledger.BalanceOf(wallet.Address));
        Assert.Contains(daemon.Ledger.Transactions, t => t.From == wallet.Address && t.To == Ledger.BurnAddress && t.Amount == 0.1m);

        // After the burn, Enter on the kept text sends the tenth question.
        window.FindControl<TextBox>("InputTextBox")!.Focus();
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        WaitFor(() => Answered(chat, "Question 10?"));
        Close(chat);
    }

    [AvaloniaFact]
    public async Task ABurnThatFails_AndADecline_KeepTheChatLocked()
    {
        StartOver();
        await TestWallets.StartFreshAsync();
        await TestWallets.CreateAsync();
        // No funds are given, so the burn attempt below fails.
        using var daemon = StandInDaemon.Start();
        using var oracle = StandInOracle.Start();
        // Counting nine prompts directly makes the next question the tenth.
        for (int i = 0; i < 9; i++) WalletService.Instance.IncrementOraclePromptCount();
        var (window, chat) = Open();
        chat.ClearHistoryCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Ask(window, "One more?");
        var burn = WaitForBurnDialog(window);
        var clear = window.GetVisualDescendants().OfType<ClearHistoryDialog>().Single();
        clear.FindControl<Button>("CancelButton")!.Focus(); // under the burn, reached with Tab
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(window.GetVisualDescendants().OfType<ClearHistoryDialog>());
        var burnButton = burn.FindControl<Button>("BurnButton")!;
        Click(window, burnButton);
        // The burn button is disabled while the burn runs; when it is enabled again, the failed
        // attempt has ended.
        WaitFor(() => burnButton.IsEnabled);
        Assert.StartsWith("Burn failed", burn.FindControl<TextBlock>("StatusText")!.Text);
        Assert.True(chat.IsOracleBurnActive);

        // Declining hides the chat window and records the decline time.
        Click(window, burn.FindControl<Button>("DeclineButton")!);
        Assert.False(window.IsVisible);
        var declined = WalletService.Instance.GetOracleDeclineTime();
        Assert.True(DateTime.UtcNow - declined < TimeSpan.FromMinutes(1));

        (window, chat) = Open();
        var again = WaitForBurnDialog(window);
        Assert.True(again.FindControl<TextBlock>("CountdownText")!.IsVisible);
        Ask(window, "Let me in?");
        Assert.Equal("Let me in?", chat.InputText);
        Assert.DoesNotContain(chat.Messages, m => m.IsUser);
        Assert.Equal(declined, WalletService.Instance.GetOracleDeclineTime());
        Close(chat);
    }
}
