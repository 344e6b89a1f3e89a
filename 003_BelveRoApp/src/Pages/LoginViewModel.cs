/*
 * Drives a sign-in panel through four modes: sign in, create, recover and sent. The fields, labels
 * and Submit behaviour shown all derive from the current mode. Every input setter re-queries
 * SubmitCommand's CanSubmit, so Submit enables only when the mode's required fields are filled and
 * nothing is in flight. The host calls Load to seed the e-mail and open sign-in, and calls
 * Resuming and then Resumed around a remembered-session resume. SignedIn and ResumeCancelled
 * report back to the host. Server calls go through ISharedAccounts, whose Problem turns exceptions
 * into the text shown in Problem.
 */
using System.Diagnostics;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Accounts;
using BelveRo.Online;

namespace BelveRo.App.Pages;

/// <summary>
/// Sign-in, create-account, password-recovery and e-mail confirmation for the shared world.
/// </summary>
public sealed partial class LoginViewModel : ObservableObject
{
    private readonly ISharedAccounts shared;
    private readonly ILogger<LoginViewModel> logger;

    /// <summary>
    /// A mode change raises change notifications for every derived property listed here, so a new
    /// mode-dependent property must be added to this list or the view keeps its old value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignIn), nameof(IsCreate), nameof(IsRecover), nameof(IsSent), nameof(HasForm),
        nameof(NeedsConfirm), nameof(Title), nameof(Lead), nameof(PasswordLabel), nameof(SubmitText), nameof(CanSendCode))]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private LoginMode _mode;

    /// <summary>
    /// Lead embeds the e-mail in Sent mode, hence the extra notification.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    [NotifyPropertyChangedFor(nameof(Lead))]
    private string _email = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _password = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _confirmPassword = "";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _recoveryCode = "";

    /// <summary>
    /// Set only when sign-in throws TwoFactorNeededException. While it is true, CanSubmit also
    /// demands TwoFactorCode, and SubmitAsync calls the overload that passes the code.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _needsTwoFactor;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private string _twoFactorCode = "";

    [ObservableProperty]
    private bool _rememberMe = true;

    [ObservableProperty]
    private bool _isResuming;

    /// <summary>
    /// Disables Submit during a request or a resume. The send-code and resend-link commands don't
    /// consult it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _problem = "";

    [ObservableProperty]
    private string _note = "";

    public LoginViewModel(ISharedAccounts shared, ILogger<LoginViewModel> logger)
    {
        this.shared = shared;
        this.logger = logger;
        // Display text only: nothing in this class checks a password against it.
        PasswordRule = "At least 8 characters.";
    }

    public event EventHandler? SignedIn;

    public event EventHandler? ResumeCancelled;

    /// <summary>A remembered sign-in is under way: the window shows it as busy.</summary>
    public void Resuming(string email)
    {
        IsResuming = true;
        // Keeps Submit disabled until Resumed or CancelResume clears it.
        IsBusy = true;
        Note = !string.IsNullOrEmpty(email) ? "Signing in as " + email + "…" : "Signing in…";
    }

    public void Resumed()
    {
        IsResuming = false;
        IsBusy = false;
        Note = "";
    }

    [RelayCommand]
    private void CancelResume()
    {
        // Cancelling is a no-op when nothing is resuming, so ResumeCancelled fires only for an
        // actual resume.
        if (!IsResuming)
        {
            return;
        }
        // Busy state is cleared before the event, so the form is usable by the time the host
        // reacts.
        Resumed();
        ResumeCancelled?.Invoke(this, EventArgs.Empty);
    }

    public string PasswordRule { get; }

    public bool IsSignIn => Mode == LoginMode.SignIn;

    public bool IsCreate => Mode == LoginMode.Create;

    public bool IsRecover => Mode == LoginMode.Recover;

    public bool IsSent => Mode == LoginMode.Sent;

    public bool HasForm => Mode != LoginMode.Sent;

    public bool NeedsConfirm => Mode is LoginMode.Create or LoginMode.Recover;

    public bool CanSendCode => IsRecover;

    public string Title => Mode switch
    {
        LoginMode.SignIn => "Sign in to the shared world",
        LoginMode.Create => "Create your account",
        LoginMode.Recover => "Set a new password",
        _ => "Confirm your e-mail address",
    };

    /// <summary>
    /// The last arm serves Sent mode and reads Email each time Lead is evaluated.
    /// </summary>
    public string Lead => Mode switch
    {
        LoginMode.SignIn => "One world for every player: the board, the market and the other companies are shared. Your company lives on the server (" + shared.ServerName + ").",
        LoginMode.Create => "The server e-mails you a link: open it to confirm your address, then sign in here.",
        LoginMode.Recover => "Ask for a code by e-mail, then enter it here with a new password.",
        _ => "A link is on its way to " + Email.Trim() + ": open it, then sign in here. Not there? Check the spam folder, or send it again.",
    };

    public string RecoverHint => " We'll e-mail you a code.";

    public string CodeLabel => "Code from the e-mail";

    public string PasswordLabel => Mode != LoginMode.Recover ? "Password" : "New password";

    public string SubmitText => Mode switch
    {
        LoginMode.SignIn => "Sign in",
        LoginMode.Create => "Create account",
        LoginMode.Recover => "Set new password",
        _ => "Back to sign in",
    };

    public void Load()
    {
        // Fills in the last-used e-mail only when the field is empty, so a typed address survives
        // another Load. A null LastEmail becomes empty.
        if (Email.Length == 0)
        {
            Email = shared.LastEmail ?? "";
        }
        Mode = LoginMode.SignIn;
    }

    [RelayCommand]
    private void ShowSignIn() => Switch(LoginMode.SignIn);

    [RelayCommand]
    private void ShowCreate() => Switch(LoginMode.Create);

    [RelayCommand]
    private void CreateAccount()
    {
        // Servers that don't sign up on the website fall back to the in-app create form.
        if (!SharedWorld.SignsUpOnWebsite(shared.ServerName))
        {
            ShowCreate();
            return;
        }
        try
        {
            // UseShellExecute hands the link to the shell so it opens in the default browser
            // rather than being run as a program.
            Process.Start(new ProcessStartInfo("https://sharedworld.example/signup") { UseShellExecute = true });
            Problem = "";
            Note = "The sign-up opened in your browser: create your account on sharedworld.example, confirm your e-mail, then sign in here.";
        }
        catch (Exception e)
        {
            // On failure the link is put in Problem so the player can open it by hand.
            logger.LogWarning(e, "Opening the website's sign-up failed");
            Problem = "Couldn't open the browser: create your account at https://sharedworld.example/signup, then sign in here.";
            Note = "";
        }
    }

    [RelayCommand]
    private void ShowRecover() => Switch(LoginMode.Recover);

    /// <summary>
    /// Clears passwords, codes and the two-factor state on every mode change, so secrets typed in
    /// one mode never carry into another. Email is kept.
    /// </summary>
    private void Switch(LoginMode mode)
    {
        Mode = mode;
        Problem = "";
        Note = "";
        Password = "";
        ConfirmPassword = "";
        RecoveryCode = "";
        TwoFactorCode = "";
        NeedsTwoFactor = false;
    }

    /// <summary>
    /// Example: in sign-in mode, e-mail " a@b " and password "x" enable Submit. With NeedsTwoFactor
    /// true and TwoFactorCode "  ", Submit stays disabled because the code is trimmed. Passwords
    /// are not trimmed, so a space counts. Sent mode is always submittable unless busy.
    /// </summary>
    private bool CanSubmit() => !IsBusy && Mode switch
    {
        LoginMode.SignIn => Email.Trim().Length > 0 && Password.Length > 0 && (!NeedsTwoFactor || TwoFactorCode.Trim().Length > 0),
        LoginMode.Create => Email.Trim().Length > 0 && Password.Length > 0 && ConfirmPassword.Length > 0,
        LoginMode.Recover => Email.Trim().Length > 0 && RecoveryCode.Trim().Length > 0 && Password.Length > 0 && ConfirmPassword.Length > 0,
        _ => true,
    };

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        Problem = "";
        Note = "";
        // In Sent mode, Submit is only "Back to sign in" and makes no server call.
        if (Mode == LoginMode.Sent)
        {
            Switch(LoginMode.SignIn);
            return;
        }
        // The mismatch check runs before IsBusy, so nothing is sent to the server.
        if (NeedsConfirm && Password != ConfirmPassword)
        {
            Problem = "The two passwords don't match.";
            return;
        }
        IsBusy = true;
        try
        {
            switch (Mode)
            {
                case LoginMode.SignIn:
                    if (NeedsTwoFactor)
                    {
                        await shared.SignInAsync(Email, Password, RememberMe, TwoFactorCode, default);
                    }
                    else
                    {
                        await shared.SignInAsync(Email, Password, RememberMe, default);
                    }
                    // Secrets are cleared after success and before SignedIn is raised.
                    Password = "";
                    TwoFactorCode = "";
                    NeedsTwoFactor = false;
                    SignedIn?.Invoke(this, EventArgs.Empty);
                    break;
                case LoginMode.Create:
                    await shared.RegisterAsync(Email, Password, default);
                    Password = "";
                    ConfirmPassword = "";
                    // Sets Mode directly: both passwords were just cleared, and Problem and Note
                    // were blanked at the top.
                    Mode = LoginMode.Sent;
                    break;
                case LoginMode.Recover:
                    await shared.ResetPasswordAsync(Email, RecoveryCode, Password, default);
                    Switch(LoginMode.SignIn);
                    // Set after Switch, because Switch blanks Note.
                    Note = "Your password is changed: sign in with it.";
                    break;
            }
        }
        catch (TwoFactorNeededException e)
        {
            // The password stays in its field, so the player only adds the code and submits again.
            // Submit now requires TwoFactorCode.
            NeedsTwoFactor = true;
            Note = e.Message;
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "The shared world's {Mode} failed", Mode);
            // Once a code was already asked for, an Unauthorized AccountException with Detail
            // "Failed" is read as a wrong or expired code. Every other error takes
            // shared.Problem's text.
            Problem = NeedsTwoFactor && e is AccountException { Status: HttpStatusCode.Unauthorized, Detail: "Failed" }
                ? "That code isn't right, or it's too old: enter the one your authenticator shows now, or a recovery code."
                : shared.Problem(e);
        }
        finally
        {
            // Re-enables Submit on every path, including the two-factor prompt.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        Problem = "";
        Note = "";
        // The address is checked before the server is asked for a code.
        if (!AccountRules.IsValidEmail(Email))
        {
            Problem = "Enter your e-mail address first.";
            return;
        }
        try
        {
            await shared.ForgotPasswordAsync(Email, default);
            // The wording doesn't reveal whether the address has an account.
            Note = "If " + Email.Trim() + " has an account, a code is on its way.";
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Asking for a reset code failed");
            Problem = shared.Problem(e);
        }
    }

    [RelayCommand]
    private async Task ResendLinkAsync()
    {
        Problem = "";
        Note = "";
        try
        {
            // Sends Email without any local check. Failures are shown through shared.Problem, as
            // in the other commands.
            await shared.ResendConfirmationAsync(Email, default);
            Note = "Sent again.";
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Sending the confirmation link again failed");
            Problem = shared.Problem(e);
        }
    }
}
