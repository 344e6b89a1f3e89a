/*
 * Four screen modes; an unset value reads as SignIn, the zero member.
 */
namespace BelveRo.App.Pages;

public enum LoginMode { SignIn, Create, Recover, Sent }
