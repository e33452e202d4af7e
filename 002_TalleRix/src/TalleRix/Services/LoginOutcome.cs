/*
 * Declares a three-member enum for reporting how a login attempt ended.
 */
namespace TalleRix.Services;

/// <summary>
/// Members take values 0, 1 and 2, so default(LoginOutcome) is Success.
/// </summary>
public enum LoginOutcome { Success, Invalid, Error }
